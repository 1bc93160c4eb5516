/*
 * Describes a tileset resource: how tiles are cut from a source sprite (size, offset, separation),
 * how they are written out (borders, columns, count, texture group), and the auto-tile sets and
 * tile animations it hosts as sub-resources. Property setters go through the ResourceBase value
 * helpers, and a few keep other objects in step: the sprite setter moves a change listener, the
 * animation-list setter rebuilds TileAnimation's frame data, and the macro page setter moves its
 * OnChange handler. After loading, PostDeserialise repairs the texture group, reparents
 * sub-resources, then reattaches listeners and owners. The IResourceContainer methods let callers
 * add, remove, list and find those sub-resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMTileSet : ResourceBase, IResourceContainer
    {
        /// <summary>
        /// Tile size defaults to 16 by 16 pixels; the inspector limits width and height to 1
        /// through 9999.
        /// </summary>
        private int mTileWidth = 16;
        
        private int mTileHeight = 16;
        
        private GMSprite mSprite;

        private int mTilexoff;
        
        private int mTileyoff;
        
        private int mTilehsep;
        
        private int mTilevsep;
        
        private bool mSpriteNoExport = true;
        
        private GMTextureGroup mTextureGroup;

        /// <summary>
        /// Output borders default to 2 pixels on each axis, while out_columns and tile_count start
        /// at zero.
        /// </summary>
        private int mOut_tilehborder = 2;
        
        private int mOut_tilevborder = 2;
        
        private int mOut_columns;
        
        private int mTile_count;
        
        private ResourceList<GMAutoTileSet> mAutoTileSets = new ResourceList<GMAutoTileSet>();
        
        private ResourceList<GMTileAnimation> mTileAnimationFrames = new ResourceList<GMTileAnimation>();
        
        private float mTileAnimationSpeed = 15;
        
        /// <summary>
        /// Combined animation data built from tileAnimationFrames; the frame-list setters and
        /// PostDeserialise call into it so it follows the list.
        /// </summary>
        private TileAnimation mTileAnimation = new TileAnimation();
        
        /// <summary>
        /// Starts as an empty 0 by 0 map; a map only gets the TileMapChange handler when it is
        /// assigned through the macroPageTiles setter.
        /// </summary>
        private TileMap mMacroPageTiles = new TileMap(0, 0);

        [DataMember]
        [InspectableAssetRef(typeof(GMSprite), "Inspector_AssetRefFW", Sticky = true, Order = 2)]
        [JsonConverter(typeof(ResourceLinkConverter))]
        public GMSprite spriteId
        {
            get { return GetValue(mSprite); }
            set
            {
                // Keep the old sprite before UpdateResourceReference replaces mSprite, so
                // SetReferencedResourceListener can move SpriteChanged from the old sprite to the
                // new one.
                GMSprite oldValue = mSprite;
                UpdateResourceReference(value, ref mSprite);
                SetReferencedResourceListener(oldValue, mSprite, SpriteChanged);
            }
        }

        /// <summary>
        /// Forwards only the sprite's frames changes, renamed to spriteId.frames and with false for
        /// the set-dirty argument, so watchers of this tileset hear about sprite frame edits.
        /// </summary>
        private void SpriteChanged(object _sender, string _property)
        {
            if (_property == "frames")
            {
                Throw_Change(@"spriteId." + _property, null, false);
            }
        }
        
         
        /// <summary>
        /// The inspector range on both size fields is 1 to 9999, so a tile cannot be set to zero
        /// pixels wide or tall when edited there.
        /// </summary>
        [DataMember]
        [InspectableRange("TileSetEditor_TileSize", "Inspector_Field_Width", 1, 9999, eInspectorRangeType.Integer, "Inspector_Category_Properties", true, false,Order = 10)]
        public int tileWidth
        {
            get { return GetValue(mTileWidth); }
            set { SetValueAndThrowChange(value, ref mTileWidth); }
        }
        
        [DataMember]
        [InspectableRange("TileSetEditor_TileSize", "Inspector_Field_Height", 1, 9999, eInspectorRangeType.Integer, "Inspector_Category_Properties", false, false,Order = 20)]
        public int tileHeight
        {
            get { return GetValue(mTileHeight); }
            set { SetValueAndThrowChange(value, ref mTileHeight); }
        }

        /// <summary>
        /// Offset, separation and output border fields share a 0 to 9999 inspector range, unlike
        /// the tile size, which starts at 1.
        /// </summary>
        [DataMember]
        [InspectableRange("Inspector_TileOffset", "Inspector_Field_X", 0, 9999, eInspectorRangeType.Integer, "Inspector_Category_Properties", Order = 30)]
        public int tilexoff
        {
            get { return GetValue(mTilexoff); }
            set { SetValueAndThrowChange(value, ref mTilexoff); }
        }
        
        [DataMember]
        [InspectableRange("Inspector_TileOffset", "Inspector_Field_Y", 0, 9999, eInspectorRangeType.Integer, "Inspector_Category_Properties", Order = 40)]
        public int tileyoff
        {
            get { return GetValue(mTileyoff); }
            set { SetValueAndThrowChange(value, ref mTileyoff); }
        }
        
        [DataMember]
        [InspectableRange("Inspector_Separation", "Inspector_Field_X", 0, 9999, eInspectorRangeType.Integer, "Inspector_Category_Properties", Order = 50)]
        public int tilehsep
        {
            get { return GetValue(mTilehsep); }
            set { SetValueAndThrowChange(value, ref mTilehsep); }
        }
        
        [DataMember]
        [InspectableRange("Inspector_Separation", "Inspector_Field_Y", 0, 9999, eInspectorRangeType.Integer, "Inspector_Category_Properties", Order = 60)]
        public int tilevsep
        {
            get { return GetValue(mTilevsep); }
            set { SetValueAndThrowChange(value, ref mTilevsep); }
        }

        [DataMember]
        [Inspectable("TileSetEditor_SpriteNoExport", null, 87, Category = "Inspector_Category_Properties", Order = 90)]
        public bool spriteNoExport
        {
            get { return GetValue(mSpriteNoExport); }
            set { SetValueAndThrowChange(value, ref mSpriteNoExport); }
        }
        

        [DataMember]
        [Inspectable("SpriteEditor_TextureGroup", null, 95, CustomLayout = "Inspector_TexGroupGadget", Category = "Inspector_Category_Properties", Order = 85)]
        [JsonConverter(typeof(ResourceLinkConverter))]
        public GMTextureGroup textureGroupId
        {
            // Unlike the other properties, the texture group is read and written through the
            // config helpers GetConfigValue and UpdateConfigResourceReference.
            get { return GetConfigValue(mTextureGroup); }
            set { UpdateConfigResourceReference(value, ref mTextureGroup); }
        }

        [DataMember]
        [InspectableRange("Inspector_OutputBorder", "Inspector_Field_X", 0, 9999, eInspectorRangeType.Integer, "Inspector_Category_Properties", Order = 70)]
        public int out_tilehborder
        {
            get { return GetValue(mOut_tilehborder); }
            set { SetValueAndThrowChange(value, ref mOut_tilehborder); }
        }
        
        [DataMember]
        [InspectableRange("Inspector_OutputBorder", "Inspector_Field_Y", 0, 9999, eInspectorRangeType.Integer, "Inspector_Category_Properties", Order = 80)]
        public int out_tilevborder
        {
            get { return GetValue(mOut_tilevborder); }
            set { SetValueAndThrowChange(value, ref mOut_tilevborder); }
        }
        
        /// <summary>
        /// out_columns and tile_count carry only DataMember and no Inspectable attribute, so they
        /// are stored and loaded but given no inspector layout here.
        /// </summary>
        [DataMember]
        public int out_columns
        {
            get { return GetValue(mOut_columns); }
            set { SetValueAndThrowChange(value, ref mOut_columns); }
        }

        [DataMember]
        public int tile_count
        {
            get { return GetValue(mTile_count); }
            set { SetValueAndThrowChange(value, ref mTile_count); }
        }

        [DataMember]
        public ResourceList<GMAutoTileSet> autoTileSets
        {
            get { return GetValue(mAutoTileSets); }
            set { SetValueAndAlwaysThrowChange(value, ref mAutoTileSets); }
        }

        [DataMember]
        public ResourceList<GMTileAnimation> tileAnimationFrames
        {
            get { return GetValue(mTileAnimationFrames); }
            set 
            { 
                // Frame data is regenerated after the list is replaced so TileAnimation follows
                // the new list; the null check covers a tileAnimation property that has been set
                // to null.
                SetValueAndAlwaysThrowChange(value, ref mTileAnimationFrames); 
                tileAnimation?.RegenerateFrameData(this);
            }
        }

        [DataMember]
        public float tileAnimationSpeed
        {
            get { return GetValue(mTileAnimationSpeed); }
            set { SetValueAndThrowChange(value, ref mTileAnimationSpeed); }
        }

        [DataMember] 
        public TileAnimation tileAnimation
        {
            get { return GetValue(mTileAnimation); }
            set { SetValueAndAlwaysThrowChange(value, ref mTileAnimation); }
        }
        
        [DataMember, InspectableIgnore]
        public TileMap macroPageTiles
        {
            get { return GetValue(mMacroPageTiles); }
            set 
            {
                // Detach from the outgoing map before replacing it, so a discarded map can no
                // longer mark this tileset dirty, then attach to the new one.
                if (mMacroPageTiles != null)
                {
                    mMacroPageTiles.OnChange -= TileMapChange;
                }
                SetValueAndAlwaysThrowChange(value, ref mMacroPageTiles);
                if (mMacroPageTiles != null) 
                {
                    mMacroPageTiles.OnChange += TileMapChange;
                }
            }
        }

        /// <summary>
        /// Any change reported by the macro page map only marks the tileset dirty; it raises no
        /// named property change.
        /// </summary>
        private void TileMapChange(TileMap _sender)
        {
            SetDirty();
        }

        public override string GetDirectory(string _name = null)
        {
            // Falls back from _name to the resource name to an empty string, so a tileset named
            // grass maps to tilesets joined with grass.
            return FileIO.PathCombine("tilesets", _name ?? name ?? String.Empty);
        }

        public string GetTilesetPath(string _name = null)
        {
            // Ignores _name and always returns the same relative file name, so each tileset's
            // output image is output_tileset.png inside its own directory.
            return @"output_tileset.png";
        }
        
        public override List<string> GetAllFilePaths()
        {
            // Returns exactly two entries: the resource file path, and the output image, e.g.
            // tilesets, grass and output_tileset.png joined for a tileset named grass.
            List<string> allPaths = new List<string>();
            
            allPaths.Add(path);
            allPaths.Add(FileIO.PathCombine(GetDirectory(), GetTilesetPath()));
            
            return allPaths;
        }

        protected override bool Rename(string _newName)
        {
            // While active in a read-only project, the rename is reported as successful without
            // touching the name or any files.
            if (IsActive && project?.isReadOnly == true) return true;
            
            string oldName = name;
            FileIO.FolderName(ProjectInfo.GetProjectPath(project));
            if (base.Rename(_newName))
            {
                // Rename the sub files.
                string oldTileset = GetTilesetPath(oldName);
                // Both calls yield the same relative name because GetTilesetPath ignores its
                // argument; the new resource name is passed to RenameResourceFile separately.
                string newTileset = GetTilesetPath(_newName);
                if (!RenameResourceFile(_newName, oldTileset, newTileset))
                {
                    // A failed sub-file rename makes the whole rename return false even though
                    // base.Rename has already succeeded.
                    return false;
                }
	        
                return true;
            }

            return false;
        }

        public override void PostDeserialise(GMProject _project)
        {
            // A missing texture group is replaced by the project's first texture group and
            // reported to the user; a group from another project is replaced without a message.
            // Both paths call SetDirty.
            if (textureGroupId == null)
            {
                MessageIO.ShowInfo(@"TextureGroup missing for TileSet - " + name + @" - resetting to Default Texture Group");
                // If _project or its TextureGroups is null, the texture group stays null and the
                // AddReference call below is skipped.
                textureGroupId = _project?.TextureGroups?.FirstOrDefault();
                SetDirty();
            }
            else if (textureGroupId.project != _project)
            {
                textureGroupId = _project?.TextureGroups?.FirstOrDefault();
                SetDirty();
            }
            textureGroupId?.AddReference(this);
            base.PostDeserialise(_project);    // Call this before doing any resource PostDeserialise.
            
            // Parent is set before each sub-resource's own PostDeserialise, because
            // GMTileAnimation's frames setter reads parent to find the tileset whose animation
            // data it regenerates.
            foreach (GMAutoTileSet autoTileSet in autoTileSets)
            {
                autoTileSet.parent = this;
                autoTileSet.PostDeserialise(_project);
            }
            foreach (GMTileAnimation tileFrame in tileAnimationFrames)
            {
                tileFrame.parent = this;
                tileFrame.PostDeserialise(_project);
            }
            
            // Attaches SpriteChanged to the loaded sprite, passing null as the previous sprite so
            // there is nothing to detach.
            SetReferencedResourceListener(null, mSprite, SpriteChanged);

            // Runs after every animation frame has its parent and PostDeserialise, so
            // TileAnimation is given a tileset whose frame list is already set up.
            tileAnimation.OnDeserialised(this);

            if (macroPageTiles != null)
            {
                // The map gets this tileset as owner here; its OnChange handler is attached only
                // if the map came through the macroPageTiles setter.
                macroPageTiles.Owner = this;
            }
            // Remove any dumb ambiguities from the resource backlist
            RemoveBadReferences();
        }
        
        public override void PostImport(GMProject _project)
        {
            base.PostImport(_project);
            // Also true when there is no texture group, because a null group gives a null project
            // that differs from a non-null _project; with both null nothing changes.
            if (textureGroupId?.project != _project)
            {
                textureGroupId = _project.TextureGroups.FirstOrDefault();
                // Unlike PostDeserialise, the reference is added only when the group was replaced.
                textureGroupId?.AddReference(this);
                SetDirty();
            }
        }

        // Package management - support containers
        public bool ContainsChildren()
        {
            // Sub-resources are reported through ContainsSubResources and GetResources rather than
            // as children.
            return false;
        }

        public bool ContainsSubResources()
        {
            return true;
        }

        public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            // Auto-tile sets are listed before animation frames; the caller's _sort delegate
            // decides the final order.
            List<ResourceBase> resList = new List<ResourceBase>();
            foreach (GMAutoTileSet res in autoTileSets)
            {
                resList.Add(res);
            }
            foreach (GMTileAnimation res in tileAnimationFrames)
            {
                resList.Add(res);
            }
            return _sort(resList);
        }

        public bool AddResource(ResourceBase _res)
        {
            // Rejects adding the tileset to itself and anything already parented here, which
            // covers moves inside the same container.
            if (_res == this) return false;       
            if (_res.parent == this) return false;   // Early out for moves within the container.
            
            GMAutoTileSet subFile = _res as GMAutoTileSet;
            if (subFile != null)
            {
                // During project loading the duplicate check is skipped, so the same object can be
                // added again; otherwise an object already in the list is refused.
                if (ProjectInfo.Loading != null || !autoTileSets.Contains(subFile))
                {
                    autoTileSets.Add(subFile);
                    return true;
                }   
            }

            GMTileAnimation animationFile = _res as GMTileAnimation;
            if (animationFile != null)
            {
                if (ProjectInfo.Loading != null || !tileAnimationFrames.Contains(animationFile))
                {
                    tileAnimationFrames.Add(animationFile);
                    return true;
                }   
            }
	        
            // Any other resource type, or a duplicate outside loading, is not added.
            return false;
        }

        public bool RemoveResource(ResourceBase _res)
        {
            GMAutoTileSet subFile = _res as GMAutoTileSet;
            if (subFile != null)
            {
                // Returns whatever the list's Remove reports; resources of other types return
                // false.
                return autoTileSets.Remove(subFile);
            }

            GMTileAnimation animationFile = _res as GMTileAnimation;
            if (animationFile != null)
            {
                return tileAnimationFrames.Remove(animationFile);
            }

            return false;
        }

        public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
            // A path equal to this tileset's hosted file path yields no resource, even when the
            // name would match.
            if (!string.IsNullOrWhiteSpace(_resourcePath) && _resourcePath == GetHostedFilePath())	// Ignore host resources used for this path
            {
                _res = null;
                return false;
            }
	        
            // Lookup checks the tileset's own name, then auto-tile sets, then animation frames,
            // and the first match wins, so a duplicated name resolves to the earliest in that
            // order.
            if (_resourceName == name)
            {
                _res = this;
                return true;
            }

            GMAutoTileSet foundSubFile = autoTileSets.Find(x => x.name == _resourceName);
            if (foundSubFile != null)
            {
                _res = foundSubFile;
                return true;
            }
            GMTileAnimation foundAnimationFile = tileAnimationFrames.Find(x => x.name == _resourceName);
            if (foundAnimationFile != null)
            {
                _res = foundAnimationFile;
                return true;
            }
	        
            _res = null;
            return false;
        }
    }
}
