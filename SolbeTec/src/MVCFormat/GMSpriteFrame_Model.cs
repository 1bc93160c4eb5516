/*
 * Holds one frame of a sprite: a list of per-layer images plus one composite image, tied back to
 * its owning sprite only by SpriteId. Each MVC housekeeping override (registration, dirty flags,
 * config deltas, deletion, finalising) walks the composite and then the images, so the frame and
 * its children act as one unit. Pixel work runs from the sprite's layers through Recomposite into
 * the composite bitmap, and UpdateComposite and UpdateCompositeRegion can premultiply alpha on the
 * way in. Sprite-level data such as size, type and the premultiply setting is not stored here but
 * looked up through the model manager by SpriteId each time it is needed.
 */
namespace SolbeTec.MVCFormat
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SolbeTec;
    using SolbeTec.Core.Undo;
    using SolbeTec.Inspector;
    using SolbeTec.MVC;
    using System.Reflection;
    using System.Runtime.Serialization;

    [DataContract]
    public class GMSpriteFrame_Model : ModelBase
    {
        /// <summary>
        /// Parsed again on every read. The two non-cloning constructors stamp new models with it,
        /// and Finalise compares the stored version against the same "1.1" literal.
        /// </summary>
        internal static MVCVersion LatestMVCVersion
        {
            get
            {
                return MVCVersion.Parse("1.1");
            }
        }

        /// <summary>
        /// Lazily builds the controller: when m_controller is null, the immediately invoked lambda
        /// calls CreateController and returns the new instance, so later reads reuse it.
        /// </summary>
        public GMSpriteFrame_Controller controller { get { return m_controller != null ? m_controller as GMSpriteFrame_Controller : ((Func<GMSpriteFrame_Controller>)(() => { CreateController(); return m_controller as GMSpriteFrame_Controller; }))(); } }

        /// <summary>
        /// Same lazy pattern as controller, using CreateView to fill m_view on first read.
        /// </summary>
        public GMSpriteFrame_View view { get { return m_view != null ? m_view as GMSpriteFrame_View : ((Func<GMSpriteFrame_View>)(() => { CreateView(); return m_view as GMSpriteFrame_View; }))(); } }

        public Type parentType { get { return typeof(ModelBase); } }

        public ModelBase parent { get { return this; } }


        /// <summary>
        /// Backing field for compositeImage; the registration, dirty and deletion overrides below
        /// read it directly instead of going through GetConfigProperty.
        /// </summary>
        private GMSpriteImage_Model m_compositeImage;
        /// <summary>
        /// (GMSpriteImage_Model./GMSpriteBitmap_Model./GMSpriteSWF_Model./GMSpriteSpine_Model./GMSpriteVector_Model) This is the compositeImage property
        /// </summary>
        [DataMember]
        public GMSpriteImage_Model compositeImage
        {
            get
            {
                return GetConfigProperty("compositeImage", m_compositeImage) as GMSpriteImage_Model;
            }
            set
            {
                // Returns early on a locked or deleted model or an equal value, so a no-op
                // assignment neither rewires the handler nor raises OnChange.
                if (m_locked || m_deleted || ComparePropertyValue(value, compositeImage))
                    return;

                // Detach from the old composite before it is replaced, and attach to the new one
                // only after the store, so only the current composite calls compositeChanged.
                if (compositeImage != null)
                    compositeImage.OnChange -= compositeChanged;

                SetConfigProperty("compositeImage", value, ref m_compositeImage);

                if (compositeImage != null)
                    compositeImage.OnChange += compositeChanged;

                Throw_OnChange("compositeImage");
            }
        }


        private List<GMSpriteImage_Model> m_images;
        /// <summary>
        /// (GMSpriteImage_Model./GMSpriteBitmap_Model./GMSpriteSWF_Model./GMSpriteSpine_Model./GMSpriteVector_Model)[] This is the images property - an array
        /// </summary>
        [DataMember]
        public List<GMSpriteImage_Model> images
        {
            get
            {
                return GetConfigProperty("images", m_images) as List<GMSpriteImage_Model>;
            }
            set
            {
                // There is no equality check here, so reassigning the same list still stores it
                // and raises OnChange; AddLayerImage relies on this after adding to the existing
                // list.
                if (m_locked || m_deleted)
                    return;
                SetConfigProperty("images", value, ref m_images);
                Throw_OnChange("images");
            }
        }

        private Guid m_SpriteId;
        /// <summary>
        /// Guid This is the SpriteId property
        /// </summary>
        [DataMember]
        public Guid SpriteId
        {
            get
            {
                return (Guid)GetConfigProperty("SpriteId", m_SpriteId);
            }
            set
            {
                if (m_locked || m_deleted || ComparePropertyValue(value, SpriteId))
                    return;
                SetConfigProperty("SpriteId", value, ref m_SpriteId);
                Throw_OnChange("SpriteId");
            }
        }

        public GMSpriteFrame_Model()
        {
            m_modelName = "GMSpriteFrame";
            m_mvcversion = LatestMVCVersion;
        }

        public GMSpriteFrame_Model(Guid _id, ModelManager _pModelManager)
            : base(_id, _pModelManager)
        {
            m_modelName = "GMSpriteFrame";
            m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// Passes _cloneModel on to the base constructor and only sets the model name here.
        /// </summary>
        public GMSpriteFrame_Model(Guid _id, ModelManager _pModelManager, GMSpriteFrame_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMSpriteFrame";
        }

        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            // After the base copy, SpriteId is taken from _copyModel when it is a frame and the
            // value differs; OnChange fires only when _sendEvents is true.
            base.Copy(_copyModel, _sendEvents);

            GMSpriteFrame_Model p = _copyModel as GMSpriteFrame_Model;

            //Copying this...
            if (p!= null && m_SpriteId != p.m_SpriteId)
            {
                m_SpriteId = p.m_SpriteId;
                if (_sendEvents)
                    Throw_OnChange("SpriteId");
            }

        }

        // Used to overwrite a local model with another version of it, often used of 'undeleting' objects when removing undo changes for a model manager
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);

            GMSpriteFrame_Model p = _copyModel as GMSpriteFrame_Model;

            //Copying this...
            if (p!= null && m_SpriteId != p.m_SpriteId)
            {
                m_SpriteId = p.m_SpriteId;
                // Instead of raising an event, the change is recorded in _changeList so the caller
                // can report it once the overwrite is done.
                _changeList.Add(new ModelPropertyChange(this, "SpriteId"));
            }


        }

        /// <summary>
        /// Returns the base list followed by a depth-first walk: the composite and its descendants,
        /// then each non-null image and its descendants. Example: two childless images and a
        /// childless composite give the base items, then composite, image 1, image 2.
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            List<ModelBase> created = base.AllSubMVCModels();

            if (m_compositeImage != null)
            {
                created.Add(m_compositeImage);
                created.AddRange(m_compositeImage.AllSubMVCModels());
            }

            if (m_images != null)
            {
                foreach (GMSpriteImage_Model i in m_images)
                {
                    if (i != null)
                    {
                        created.Add(i);
                        created.AddRange(i.AllSubMVCModels());
                    }
                }
            }
            return created;
        }

        //calling these methods is only done on reading from the protobuf, so any normal structure is not created
        protected override void CreateController()
        {
            m_controller = CreateAccess(typeof(GMSpriteFrame_Controller));
        }

        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMSpriteFrame_View));
        }

        // Used to trigger the deletion of all subsets for MVC objects - allows them to unregister themselves with the model manager
        internal override void DeleteMVCObjectReferences()
        {
            // Delete is passed down to the composite and every non-null image, each of which
            // handles its own children.
            if (m_compositeImage != null)
            {
                m_compositeImage.Delete();
            }

            if (m_images != null)
            {
                foreach (GMSpriteImage_Model i in m_images)
                {
                    if (i != null)
                    {
                        i.Delete();
                    }
                }
            }
        }

        internal override void DestroyMVCObjectReferences()
        {
            if (m_compositeImage != null)
            {
                m_compositeImage.Destroy();
            }

            if (m_images != null)
            {
                // Iterating a snapshot of m_images keeps the loop valid even if a child's Destroy
                // changes the list.
                foreach (GMSpriteImage_Model i in new List<GMSpriteImage_Model>(m_images))
                {
                    if (i != null)
                    {
                        i.Destroy();
                    }
                }
            }
        }

        internal override void DisposeMVCObjectReferences()
        {
            if (m_compositeImage != null)
            {
                m_compositeImage.Dispose();
            }

            if (m_images != null)
            {
                // Same snapshot approach as DestroyMVCObjectReferences, here for Dispose.
                foreach (GMSpriteImage_Model i in new List<GMSpriteImage_Model>(m_images))
                {
                    if (i != null)
                    {
                        i.Dispose();
                    }
                }
            }
        }

        // Used to return any collections that have changed in a configuration delta.
        protected override List<string> CollectionsWithDeltaChanges(string _configName)
        {
            List<string> changes = new List<string>();

            // Only images is a collection on this model; compositeImage is a single reference and
            // is never reported here.
            if (ListHasDeltaChanges(images, _configName))
            {
                changes.Add("images");
            }

            return changes;
        }

        // Used to move the value and reference of lists to the appropriate location before pushing a new configuratoon
        internal override void PushConfig_Collections(string _configName)
        {
            ConfigDelta currentconfig;

            // Restores the images list only when a delta exists under _configName; the base push
            // runs in either case.
            if (ConfigDeltas.TryGetValue(_configName, out currentconfig))
            {
                currentconfig.RestoreListChanges(images, "images");
            }

            base.PushConfig_Collections(_configName);
        }

        // Used to store the screen of a list at the point of the pop
        internal override void PopConfig_Collections()
        {
            // With an empty stack neither the list snapshot nor the base pop runs.
            if (ConfigStack.Count == 0)
            {
                return;
            }

            // Pop, record, push back: the top delta is updated in place with the current images
            // list and stays on the stack, leaving the depth unchanged before
            // base.PopConfig_Collections runs.
            ConfigDelta currentconfig = ConfigStack.Pop();
            currentconfig.EnumerateListChanges(images, "images");
            ConfigStack.Push(currentconfig);

            base.PopConfig_Collections();
        }

        // Used bu the MVC editor to trigger a method any sub object
        protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
        {
            // Invokes the same reflected method on the composite and each non-null image, reading
            // them through the properties rather than the backing fields.
            if (compositeImage != null)
            {
                _method.Invoke(compositeImage, _params);
            }

            if (images != null)
            {
                foreach (GMSpriteImage_Model i in images)
                {
                    if (i != null)
                    {
                        _method.Invoke(i, _params);
                    }
                }
            }
        }

        // Used to trigger the AbsorbConfigDeltas to any child objects
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
            // Passes the shared delta dictionary to every child so each absorbs its own entries.
            if (compositeImage != null)
                compositeImage.AbsorbConfigDeltas(_configDeltas);

            if (images != null)
            {
                foreach (GMSpriteImage_Model i in images)
                {
                    if (i != null)
                    {
                        i.AbsorbConfigDeltas(_configDeltas);
                    }
                }
            }
        }

        // Used to check if any child object is not clean
        protected override bool CheckSubMVCDirty()
        {
            // Stops at the first dirty child; base.CheckSubMVCDirty is consulted only when no
            // child is dirty.
            if (m_compositeImage != null && m_compositeImage.CheckDirty())
                return true;

            if (m_images != null)
            {
                foreach (GMSpriteImage_Model i in m_images)
                {
                    if (i != null && i.CheckDirty())
                    {
                        return true;
                    }
                }
            }

            return base.CheckSubMVCDirty();
        }

        // Used to clear or set the dirty flag to any MVC property within this object, this doesn't need to be called manually
        protected override void SetSubMVCDirty(bool _dirty)
        {
            // Children are set with the second argument true before the base handles its own
            // sub-models.
            if (m_compositeImage != null)
                m_compositeImage.SetDirty(_dirty, true);

            if (m_images != null)
            {
                foreach (GMSpriteImage_Model i in m_images)
                {
                    if (i != null)
                    {
                        i.SetDirty(_dirty, true);
                    }
                }
            }

            base.SetSubMVCDirty(_dirty);
        }

        public override void RegisterSubMVCModels()
        {
            // Each child is registered before its own children, composite first, then images in
            // list order, and the base runs last.
            if (m_compositeImage != null)
            {
                ModelManager.RegisterObject(m_compositeImage);
                m_compositeImage.RegisterSubMVCModels();
            }

            if (m_images != null)
            {
                foreach (GMSpriteImage_Model i in m_images)
                {
                    if (i != null)
                    {
                        ModelManager.RegisterObject(i);
                        i.RegisterSubMVCModels();
                    }
                }
            }

            base.RegisterSubMVCModels();
        }

        internal override void ReregisterSubMVCModels()
        {
            // Same order as RegisterSubMVCModels, using ReregisterObject.
            if (m_compositeImage != null)
            {
                ModelManager.ReregisterObject(m_compositeImage);
                m_compositeImage.ReregisterSubMVCModels();
            }

            if (m_images != null)
            {
                foreach (GMSpriteImage_Model i in m_images)
                {
                    if (i != null)
                    {
                        ModelManager.ReregisterObject(i);
                        i.ReregisterSubMVCModels();
                    }
                }
            }

            base.ReregisterSubMVCModels();
        }

        protected override void ClearSubMVCConfigDeltas(string _config)
        {
            // Clears the named config delta on every child before the base clears its own.
            if (compositeImage != null)
                compositeImage.ClearConfigDelta(_config);

            if (images != null)
            {
                foreach (GMSpriteImage_Model i in images)
                {
                    if (i != null)
                    {
                        i.ClearConfigDelta(_config);
                    }
                }
            }

            base.ClearSubMVCConfigDeltas(_config);
        }

        public override void Finalise()
        {
            // Images are converted with UpgradeToBitmap only when a non-null version is below
            // "1.1".
            if (m_mvcversion != null && m_mvcversion < "1.1")
            {
                if (images != null)
                {
                    // Builds a fresh list from a snapshot and assigns it through the images and
                    // compositeImage setters, which raise OnChange and do nothing on a locked or
                    // deleted model.
                    List<GMSpriteImage_Model> newImages = new List<GMSpriteImage_Model>();

                    foreach (GMSpriteImage_Model image in images.ToList())
                    {
                        newImages.Add(image.UpgradeToBitmap());
                    }

                    images = newImages;
                }

                if (compositeImage != null)
                {
                    compositeImage = compositeImage.UpgradeToBitmap();
                }
            }

            // Children are finalised after any upgrade, so it is the upgraded images that get
            // finalised; the base runs last.
            if (m_compositeImage != null)
                m_compositeImage.Finalise();

            if (m_images != null)
            {
                foreach (GMSpriteImage_Model i in m_images)
                {
                    if (i != null)
                    {
                        i.Finalise();
                    }
                }
            }

            base.Finalise();
        }

        public GMSpriteFrame_Model Clone()
        {
            return base.Clone() as GMSpriteFrame_Model;
        }
       
        public void compositeChanged(object _sender, string _property)
        {
            // Subscribed by the compositeImage setter; any property name other than "imageref" is
            // ignored.
            if (_property == "imageref")
            {
                // This will dirty us, which is good - the sprite won't be checked though.
                GMSprite_Model sprite = IDE.ms_ModelManager.FindObject<GMSprite_Model>(SpriteId);
                sprite.AutoFixMask();
            }
        }

        public void AddLayerImage(Guid _layerId, bool _createImage)
        {
            // Starts from the current list when there is one, so existing layer images are kept
            // and the new one is appended.
            GMSprite_Model sprite = IDE.ms_ModelManager.FindObject<GMSprite_Model>(SpriteId);
            List<GMSpriteImage_Model> imagesList =  images ?? new List<GMSpriteImage_Model>();

            // The new bitmap is tied to the given layer and to this frame through FrameId.
            GMSpriteBitmap_Model spriteImage = IDE.ModelManager.CreateObject<GMSpriteBitmap_Model>("GMSpriteBitmap");
            spriteImage.LayerId = _layerId;
            spriteImage.FrameId = id;

            if (_createImage)
            {
                // With _createImage the bitmap gets a zero-filled buffer sized from the sprite;
                // for example a 32x16 sprite gives 512 pixels with every channel zero.
                spriteImage.Update(sprite.width, sprite.height, new uint[sprite.width * sprite.height]);
            }

            imagesList.Add(spriteImage);
            images = imagesList;
        }

        public GMSpriteImage_Model GetLayerImageModel(Guid _layerId)
        {
            // Returns the first image whose LayerId matches, or null when none does.
            return images.FirstOrDefault(_i => _i.LayerId == _layerId);
        }

        public void ApplyEdgeFilter()
        {
            //fill an empty texture with colour from non alpha filled pixels nearby
            
            Recomposite(null);

            GMSpriteBitmap_Model image = compositeImage as GMSpriteBitmap_Model;
            // Only a bitmap composite with a non-null ImageRef is filtered; the buffer from Raw is
            // edited in place by EdgeFiltering.
            if (image != null && image.ImageRef != null)
            {
                uint[] rawData = image.ImageRef.Raw;
                EdgeFiltering(rawData, image.ImageRef.width, image.ImageRef.height);
            }
        }

        public string GetLayerDirectory()
        {
            // Passes the frame id for both the second and third arguments of GetImagePath and
            // returns only the directory part of the result.
            return Core.Utils.RalvoVel.GetDirectoryName(ResourceManager.GetImagePath(SpriteId, id, id));
        }

        public string GetLayerPath(Guid _layerId)
        {
            GMSprite_Model sprite = IDE.ms_ModelManager.FindObject<GMSprite_Model>(SpriteId);
            string extraFolder;

            // Bitmap and Vector sprites use the resource manager's image path keyed by sprite,
            // layer and frame; Spine and SWF build a cache path below; any other type yields null.
            switch (sprite.type)
            {
                case eGMSpriteType.Bitmap:
                case eGMSpriteType.Vector:
                    return ResourceManager.GetImagePath(sprite.id, _layerId, id);

                case eGMSpriteType.Spine:
                    extraFolder = "Spine";
                    break;

                case eGMSpriteType.SWF:
                    extraFolder = "SWF";
                    break;

                default:
                    return null;
            }

            // The "${...}" tokens stay as literal text in the returned path. Example: a SWF frame
            // gives .../SWF/<sprite name>/<frame id>0.png, while Spine gives .../Spine/<sprite
            // name>/<frame id>.png.
            string layerPath = Core.Utils.RalvoVel.Combine(Core.Utils.RalvoVel.Combine("${ide_cache_directory}", "${project_cache_directory_name}", extraFolder, sprite.name), string.Format("{0}{1}.png", id, extraFolder == "SWF" ? "0" : ""));
            return layerPath;
        }

        public List<string> GetAssociatedFilePath(eSpriteAssociatedFile _file)
        {
            GMSprite_Model sprite = IDE.ms_ModelManager.FindObject<GMSprite_Model>(SpriteId);
            return ResourceManager.GetAssociatedImagePath(_file, sprite, id);
        }

        public string GetCompositePath()
        {
            return compositeImage.GetFilePath();
        }

        public GMSpriteImage_Controller GetLayerImage(Guid _layerId)
        {
            GMSpriteImage_Model image = GetLayerImageModel(_layerId);
            if (image != null)
            {
                return image.controller;
            }
            return null;
        }

        public GMSpriteImage_Controller GetCompositeImage()
        {
            return compositeImage.controller;
        }
        
        /// <summary>
        /// Scales each colour channel of the caller's array in place by alpha/255, truncating at
        /// the byte cast. Example: a = 128, r = 200 gives 200 * 0.502 = 100.39, stored as 100; a =
        /// 255 leaves the pixel unchanged and a = 0 zeroes its colour.
        /// </summary>
        public unsafe void PremultiplyAlpha(uint[] _data)
        {
            fixed (uint* preshrink = _data)
            {
                uint* ptr = preshrink;
                int size = _data.Length;

                for (int i = 0; i < size; i++)
                {
                    // Each uint is reinterpreted as a SprPix to reach its channels; alpha itself
                    // is never written.
                    SprPix* pix = (SprPix*)ptr;

                    float alpha = (float)pix->a / 255;

                    pix->r = (byte)((float)pix->r * alpha);
                    pix->g = (byte)((float)pix->g * alpha);
                    pix->b = (byte)((float)pix->b * alpha);

                    ptr++;
                }
            }
        }

        /// <summary>
        /// For each pixel with zero alpha, sets its colour to the average of those of its up to
        /// eight neighbours that have nonzero alpha. Alpha stays zero, so filled pixels never feed
        /// later ones and the scan order does not affect the result. Pixels are read row-major with
        /// _width per row.
        /// </summary>
        public unsafe void EdgeFiltering(uint[] _data, int _width, int _height)
        {
            int[] offsetPixels = new int[]{-1,-1,   0,-1,   1,-1,     -1, 0, 1,0,     -1,1,   0, 1,   1,1}; // 8 pixels surrounding target taken in this order { (x-1, y-1),(x, y-1),(x+1, y-1),(x-1, y),(x+1, y),(x-1, y+1),(x, y+1),(x+1, y+1) }

            int pitch = _width;
            int height = _height;

            fixed (uint* preshrink = _data)
            {
                uint* ptr = preshrink;
                int size = _data.Length;

                for (int i = 0; i < size; i++)
                {
                    SprPix* pix = (SprPix*)ptr;

                    if (pix->a == 0)
                    {
                        int r=0,g=0,b=0;
                        int count = 0;

                        for (int j = 0; j <= 7; j++)
                        {
                            int k = j * 2;
                            // Column is i % pitch plus the offset; out-of-range columns are
                            // rejected so an edge pixel does not wrap into the neighbouring row.
                            // Example: width 4, i = 4 is x 0, y 1; offset -1 gives -1 and is
                            // skipped.
                            int pi = (i % pitch) + offsetPixels[k];

                            if (pi >= 0 && pi < pitch)
                            {
                                // Row is i / pitch plus the offset, kept only within 0 to height -
                                // 1.
                                int pj = (i / pitch) + offsetPixels[k + 1];

                                if (pj >= 0 && pj < height)
                                {
                                    SprPix* pix2 = (SprPix*)(preshrink + (pj * pitch + pi));

                                    if (pix2->a > 0)
                                    {
                                        r += pix2->r;
                                        g += pix2->g;
                                        b += pix2->b;
                                        ++count;
                                    }
                                }
                            }
                        }

                        // Integer division truncates: two neighbours with r 200 and 101 give 301 /
                        // 2 = 150. With no neighbour that has alpha the pixel keeps its colour.
                        if (count > 0)
                        {
                            pix->r = (byte)(r / count);
                            pix->g = (byte)(g / count);
                            pix->b = (byte)(b / count);
                        }
                    }

                    ptr++;
                }
            }
        }


        public void UpdateComposite(int _width, int _height, uint[] _data)
        {
            // Premultiplies the caller's array in place when the sprite asks for it, then stores
            // it only when the composite is a bitmap; the premultiply still happens when it is
            // not.
            GMSprite_Model sprite = IDE.ms_ModelManager.FindObject<GMSprite_Model>(SpriteId);
            
            if (sprite.premultiplyAlpha)
            {
                PremultiplyAlpha(_data);
            }

            GMSpriteBitmap_Model image = compositeImage as GMSpriteBitmap_Model;
            if (image != null)
            {
                image.Update(_width, _height, _data);
            }
        }

        public void UpdateCompositeRegion(uint[] _data, Core.Utils.irect _region)
        {
            // Same as UpdateComposite but for a region, so only the region's pixel data is
            // premultiplied and handed to UpdateRegion.
            GMSprite_Model sprite = IDE.ms_ModelManager.FindObject<GMSprite_Model>(SpriteId);
            
            if (sprite.premultiplyAlpha)
            {
                PremultiplyAlpha(_data);
            }

            GMSpriteBitmap_Model image = compositeImage as GMSpriteBitmap_Model;
            if (image != null)
            {
                image.UpdateRegion(_data, _region);
            }
        }

        public void Recomposite(Core.Utils.irect _dirtyRect)
        {
            GMSprite_Model sprite = IDE.ms_ModelManager.FindObject<GMSprite_Model>(SpriteId);
            // Loads bitmap layers and the composite first, then hands the sprite controller, this
            // frame's controller, the sprite's flatLayers and the dirty rectangle to
            // TextureHelper.CompositeSprite.
            EnsureLoaded();
            Utils.TextureHelper.CompositeSprite(sprite.controller, controller, sprite.controller.flatLayers, _dirtyRect);
        }

        public void ForceReload()
        {
            // Only bitmap entries are reloaded; other image types are skipped, and so is a
            // composite that is not a bitmap.
            foreach (GMSpriteImage_Model image in images)
            {
                if (image.type == eGMSpriteType.Bitmap)
                {
                    (image as GMSpriteBitmap_Model).ForceReload();
                }
            }
            if (compositeImage.type == eGMSpriteType.Bitmap)
            {
                (compositeImage as GMSpriteBitmap_Model).ForceReload();
            }
        }

        public void EnsureLoaded()
        {
            // Same type filter as ForceReload, calling EnsureLoaded on bitmap layers and a bitmap
            // composite.
            foreach (GMSpriteImage_Model image in images)
            {
                if (image.type == eGMSpriteType.Bitmap)
                {
                    (image as GMSpriteBitmap_Model).EnsureLoaded();
                }
            }
            if (compositeImage.type == eGMSpriteType.Bitmap)
            {
                (compositeImage as GMSpriteBitmap_Model).EnsureLoaded();
            }
        }

        public void CreateCompositeImage(eGMSpriteType _type)
        {
            // Assigning through the setter hooks compositeChanged to the new bitmap; unlike layer
            // images from AddLayerImage it gets Guid.Empty as LayerId, and it is marked dirty
            // straight away.
            compositeImage = IDE.ModelManager.CreateObject<GMSpriteBitmap_Model>("GMSpriteBitmap");
            compositeImage.FrameId = id;
            compositeImage.LayerId = Guid.Empty;
            compositeImage.SetDirty(true);
        }
    }
};
