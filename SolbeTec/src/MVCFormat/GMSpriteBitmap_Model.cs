/*
 * Holds the bitmap pixels of one sprite image through a single reference-counted ImageRef, found
 * from the owning frame (FrameId) and its layer path (LayerId). The ImageRef setter is where the
 * count and the OnLoad subscriptions are swapped, so Unload, ForceReload and GetPixels release an
 * image by assigning null rather than touching the field. Update, GetPixels and Reload load an
 * image on demand through ImageManager and set the ignoreChange flag while they swap it, so the
 * load handler skips the "imageref" change event for those internal swaps. EnsureLoaded and Unload
 * form a pair: the caller unloads only when EnsureLoaded reported that it loaded. Disposal
 * releases whatever reference is still held.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Serialization;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    // [REGION svn revision]
    // $Revision: 53014 $

    // [REGION file_format]
    // $XmlFormatVersion$

    // [REGION mvc version]
    // $MVCModelVersion$ 1.0

    // [REGION versioning_history]
    // [/REGION]

    // [REGION model_class]
    [DataContract]
    public class GMSpriteBitmap_Model : GMSpriteImage_Model
    {
        /// <summary>
        /// Raised only around internal ImageRef swaps; while set, ImageRefLoaded still clears the
        /// mask cache and marks the model dirty but raises no "imageref" change event.
        /// </summary>
        bool ignoreChange = false;

        // [REGION constants]
        // [REGION mvc version]
        internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

        // [REGION local_properties]

        // [REGION structure_and_folder_properties]

        // [REGION model_properties]
        // [REGION regular_properties]

        /// <summary>
        /// This is a little bit special because if we have ImageRef created on the main application thread
        /// then resizing the texture will cause problems
        /// </summary>
        ImageRef m_ImageRef = null;

        /// <summary>
        /// Created lazily on first access, so every caller shares one controller per model.
        /// </summary>
        public GMSpriteBitmap_Controller controller
        {
            get { if (m_controller == null) CreateController(); return m_controller as GMSpriteBitmap_Controller; }
        }

        public GMSpriteBitmap_View view
        {
            get { if (m_view == null) CreateView(); return m_view as GMSpriteBitmap_View; }
        }

        public Type parentType
        {
            get { return typeof(GMSpriteImage_Model); }
        }

        public GMSpriteImage_Model parent
        {
            get { return this; }
        }

        public ImageRef ImageRef
        {
            get { return m_ImageRef; }
            set
            {
                // Nothing happens when the model is locked or deleted, or when
                // ComparePropertyValue finds the value equal to the current one, so assigning the
                // same ImageRef again never adds a second count.
                if(!m_locked && !m_deleted && !ComparePropertyValue(value, ImageRef))
                {
                    if (m_ImageRef != null)
                    {
                        // The old reference is unsubscribed and decremented before the field
                        // changes, so the model holds exactly one count on at most one image.
                        m_ImageRef.OnLoad -= ImageRefLoaded;
                        m_ImageRef.DecRefCount();
                    }

                    m_ImageRef = value;

                    if (m_ImageRef != null)
                    {
                        // An already loaded image is subscribed directly, so any later reload
                        // raises ImageRefLoaded.
                        if (m_ImageRef.IsLoaded)
                        {
                            m_ImageRef.OnLoad += ImageRefLoaded;
                        }
                        else
                        {
                            // IF it hasn't loaded yet we want to do things in two steps otherwise we can end
                            // up generating events when the image is loaded which are complete garbage
                            m_ImageRef.OnLoad += delegate(ImageRef _img)
                            {
                                // The one-shot handler removes itself on the first load, so that
                                // load produces no change event and only later loads reach
                                // ImageRefLoaded.
                                _img.OnLoad.RemoveThis();

                                // If the model released its image before the first load finished,
                                // nothing is subscribed.
                                if (m_ImageRef == null) return;

                                m_ImageRef.OnLoad += ImageRefLoaded;
                            };
                        }

                        // This count is the one taken back when the reference is replaced, set to
                        // null or released in SelfDisposed2.
                        m_ImageRef.IncRefCount();
                    }
                }
            }
        }

        public override eGMSpriteType type
        {
            // The getter always reports Bitmap, whatever the setter has stored in m_type.
            get { return eGMSpriteType.Bitmap; }
            // The setter stores the new value through SetConfigProperty and then raises "type",
            // under the same locked, deleted and equality checks as ImageRef.
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, type)) { SetConfigProperty<eGMSpriteType>("type", value, ref m_type); Throw_OnChange("type"); } }
        }
        eGMSpriteType m_type = eGMSpriteType.Bitmap;

        // [REGION name_and_any_properties]

        // [REGION secure_properties]
        // [REGION named_lists]

        // [REGION constructors]
        public GMSpriteBitmap_Model()
            : base()
        {
            m_modelName = "GMSpriteBitmap";
            m_mvcversion = LatestMVCVersion;
            // Subscribes the release of the image reference to disposal of this model.
            OnDispose += SelfDisposed2;
            // [REGION any_constructor]
        }

        public GMSpriteBitmap_Model(Guid _id, ModelManager _pModelManager)
            : base(_id, _pModelManager)
        {
            m_modelName = "GMSpriteBitmap";
            m_mvcversion = LatestMVCVersion;
            OnDispose += SelfDisposed2;
            // [REGION any_constructor]
        }

        public GMSpriteBitmap_Model(Guid _id, ModelManager _pModelManager, GMSpriteBitmap_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMSpriteBitmap";
        }

        // [REGION clone_and_copying]
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);
        }

        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);
        }

        public override List<ModelBase> AllSubMVCModels()
        {
            return base.AllSubMVCModels();
        }

        // [REGION name_spaces_and_folders]

        // [REGION configs]

        // [REGION view_and_controller_creation]
        protected override void CreateController()
        {
            // Builds the controller through CreateAccess from its type, with this model behind it.
            m_controller = CreateAccess(typeof(GMSpriteBitmap_Controller));
        }
        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMSpriteBitmap_View));
        }

        // [REGION deep_copy_any_config_properties]
        // [REGION verify_configs]
        // [REGION config_for_settings]
        // [REGION config_from_old_versions]
        // [REGION merge_config]

        // [REGION entity_access_checks]

        // [REGION functions]
        #region casting to child classes

        // [REGION shared_functions]
        // [REGION client_functions]
        #endregion
        // [REGION illegal_characters]

        // [REGION clone_or_reference_properties]
        // [REGION named_reference_properties]
        // [REGION delete_references]
        internal override void DeleteMVCObjectReferences()
        {
            base.DeleteMVCObjectReferences();
            // [REGION object_reference_functions]
        }
        // [REGION destroy_references]
        internal override void DestroyMVCObjectReferences()
        {
            base.DestroyMVCObjectReferences();
            // [REGION object_reference_functions]
        }
        // [REGION dispose_references]
        internal override void DisposeMVCObjectReferences()
        {
            base.DisposeMVCObjectReferences();
            // [REGION object_reference_functions]
        }

        // [REGION parameters]

        // [REGION named_lists]
        // [REGION push pop named lists]
        internal override void PushConfig_Collections(string _configName)
        {
            // [REGION object_named_lists]
            base.PushConfig_Collections(_configName);
        }
        internal override void PopConfig_Collections()
        {
            // [REGION object_named_lists]
            base.PopConfig_Collections();
        }

        // [REGION overrides]

        // [REGION kill own config functions]
        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, Object[] _params)
        {
            // [/REGION]
        }

        // [REGION local_properties]
        // [REGION data change events]

        // [REGION read_data]
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
        }

        public override void Finalise()
        {
            if (!m_loaded)
            {
                // Adds the disposal handler during Finalise only when m_loaded is false.
                OnDispose += SelfDisposed2;
            }

            // [REGION object_reference_functions]
            base.Finalise();
        }

        public new GMSpriteBitmap_Model Clone()
        { return (GMSpriteBitmap_Model)base.Clone(); }

        /// <summary>
        /// Clears the field directly instead of going through the setter, so the setter's locked
        /// and deleted checks cannot stop the final DecRefCount.
        /// </summary>
        public void SelfDisposed2(Object _sender)
        {
            if (m_ImageRef != null)
            {
                m_ImageRef.DecRefCount();
                m_ImageRef = null;
            }
        }

        public void ImageRefLoaded(ImageRef _image)
        {
            // Loads that finish before project loading is complete clear nothing, raise no event
            // and leave the model clean.
            if (IDE.IsProjectLoadingComplete)
            {
                // Pixels have changed, so any cached mask is discarded and its tolerance reset to
                // -1.
                maskData = null;
                maskDataTolerance = -1;

                if (!ignoreChange)
                {
                    Throw_OnChange("imageref");
                }

                SetDirty();
            }
        }

        public override void CopyFrom(GMSpriteImage_Controller _from)
        {
            // The cast below assumes a bitmap source; for a source of another type the mismatch is
            // logged and nothing is copied.
            if (_from.type != type)
            {
                Log.WriteLine(eLog.Default, "Type mismatch between sprite image source and destination");
                return;
            }

            GMSpriteBitmap_Controller bitmap_model = (GMSpriteBitmap_Controller)_from;

            // Loads the source only if it held no image, and loaded_here records that, so the
            // Unload afterwards returns the source to its earlier state.
            bool loaded_here = bitmap_model.EnsureLoaded();

            // Copies the source's size and pixels through Update, which first loads this model's
            // own image if none is held.
            Update(bitmap_model.ImageRef.width, bitmap_model.ImageRef.height, bitmap_model.GetPixels());

            if (loaded_here) bitmap_model.Unload();
        }

        public void UpdateRegion(uint[] _data, irect _region)
        {
            // Does nothing when no image is held, and marks the model dirty only after a real
            // update.
            if (ImageRef != null)
            {
                ImageRef.UpdateRegion(_data, _region);
                SetDirty();
            }
        }

        public void Update(int _width, int _height, uint[] _data)
        {
            // Passes no dirty rectangle to the four-argument overload.
            Update(_width, _height, _data, null);
        }
        public void Update(int _width, int _height, uint[] _data, irect _dirtyRect)
        {
            if (ImageRef == null)
            {
                // With no image held, the frame is found by FrameId and its layer file is loaded;
                // the frame lookup result is used without a null check.
                ImageRef imgRef = ImageManager.Load(IDE.ms_ModelManager.FindObject<GMSpriteFrame_Model>(FrameId).GetLayerPath(LayerId));
                imgRef.PreGenerated = true;

                // The flag is raised only while the new reference is assigned, so a load firing
                // then raises no "imageref" event.
                ignoreChange = true;
                ImageRef = imgRef;
                ignoreChange = false;

                // A freshly obtained image ignores the caller's dirty rectangle, and UpdateData
                // receives null as in the three-argument overload.
                _dirtyRect = null;
            }

            ImageRef.UpdateData(_width, _height, _data, _dirtyRect);
            SetDirty();
        }

        public uint[] GetPixels()
        {
            // The flag covers the whole call, including the temporary load and the release at the
            // end.
            ignoreChange = true;

            bool loaded_here = false;

            // With no image held, the layer image is loaded just for this read and released again
            // below by assigning null, which also drops the count taken here.
            if (ImageRef == null)
            {
                GMSpriteFrame_Model frame = IDE.ms_ModelManager.FindObject<GMSpriteFrame_Model>(FrameId);
                ImageRef = ImageManager.Load(frame.GetLayerPath(LayerId));

                if (!ImageRef.IsLoaded)
                    ImageRef.Load(ImageRef.filename);

                loaded_here = true;
            }

            // For example, a 4 by 3 image gives a 12-element array, and the copy below moves 48
            // bytes.
            uint[] results = new uint[ImageRef.width * ImageRef.height];
            // Buffer.BlockCopy counts bytes, not elements, hence the factor of 4 for each uint.
            Buffer.BlockCopy(ImageRef.Raw, 0, results, 0, results.Length * 4);

            if (loaded_here)
                ImageRef = null;

            ignoreChange = false;

            return results;
        }

        public void Reload()
        {

            // Only obtains a reference when none is held; the flag stops that swap from raising a
            // change event.
            if (ImageRef == null)
            {
                ignoreChange = true;

                GMSpriteFrame_Model frame = IDE.ms_ModelManager.FindObject<GMSpriteFrame_Model>(FrameId);
                ImageRef = ImageManager.Load(frame.GetLayerPath(LayerId));

                ignoreChange = false;
            }

            // Always reloads from the reference's own filename, even when the image was already
            // loaded.
            ImageRef.Load(ImageRef.filename);
        }

        public void ForceReload()
        {
            // Does nothing when no image is held; otherwise it releases the current reference
            // through the setter first, so Reload obtains a fresh one from ImageManager.
            if (ImageRef != null)
            {
                ImageRef = null;
                Reload();
            }
        }

        public void Unload()
        {
            // Goes through the setter, so it unsubscribes and decrements, but does nothing while
            // the model is locked or deleted.
            ImageRef = null;
        }

        public bool EnsureLoaded()
        {
            // False means an image was already held and the caller must not unload it; true means
            // this call loaded it.
            if (m_ImageRef != null)
                return false;

            Reload();
            return true;
        }
    }
    // [/REGION]
}
