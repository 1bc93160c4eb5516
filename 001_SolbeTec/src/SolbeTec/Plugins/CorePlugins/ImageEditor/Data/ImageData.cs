/*
 * Keeps an editable view of a sprite resource for the image editor: a list of per-frame ImageFrame
 * objects kept in step with the sprite's frame list, plus flat layer-model lists whose positions
 * are the layer indices every frame uses. Edits made here, such as adding, deleting or reordering
 * frames, merging layers, resizing, cropping, scaling, rotating and flipping, are applied to each
 * affected frame. Frame edits and rotation are also written back to the sprite. Changes reported
 * by the sprite or its layers come back through OnResourceChanged and OnLayerChanged, which
 * rebuild frames, diff the layer list or mark frames dirty. IgnoreFramesCollection suppresses that
 * echo while this class edits the sprite's frame list itself, and frame slots hold null after
 * construction until LoadImages fills them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Data
{
    /// <summary>
    /// Owns the ImageFrame list and layer-model lists for one sprite; Destroy must be called to
    /// remove the change handlers registered on the sprite and its layers.
    /// </summary>
    internal class ImageData
    {
        public delegate void EmptyCallback();

        public delegate void FrameDeletedCallback(IdReference _frameId);

        public delegate void LayerDeletedCallback(IdReference _layerModelId);

        public delegate void LayerVisibilityCallback(int _layerIndex, bool _bVisible);

        /// <summary>
        /// Snapshot of size and per-frame layer bitmaps, indexed [frame][layer], which ReplaceImage
        /// writes back; the bitmaps are stored as GetLayerBitmap returns them, with no copy made
        /// here.
        /// </summary>
        public class ImageState
        {
            public int Width;
            public int Height;
            public int FrameCount;

            public List<Bitmap32[]> BitmapData;

            public ImageState(ImageData _image)
            {
                Width = _image.Width;
                Height = _image.Height;
                FrameCount = _image.m_resource.frames.Count;

                BitmapData = new List<Bitmap32[]>();
                for (int i = 0; i < FrameCount; i++)
                {
                    int layerCount = _image.m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList().Count;
                    // Each frame's array is sized by the sprite's flat layer count, and entry l
                    // holds that frame's bitmap for layer index l.
                    BitmapData.Add(new Bitmap32[layerCount]);

                    ImageFrame frame = _image.Frames[i];
                    for (int l = 0; l < layerCount; l++)
                    {
                        Bitmap32 bmp = frame.GetLayerBitmap(l);
                        BitmapData[i][l] = bmp;
                    }
                }
            }
        }

        private List<ImageFrame> m_frames;

        // These two lists do the same thing, the difference is one has folders and one doesn't.
        // The one that doesn't is more useful, because the indices match to the gm8 data and the ImageLayers in the frames.
        private List<GMImageLayer> m_layerModelsNoFolders;
        /// <summary>
        /// Flat list that includes folder layers, used by FindParents and by GetLayerIndex when
        /// folders are requested; every entry, folder or not, has OnLayerChanged registered.
        /// </summary>
        private List<GMImageLayer> m_layerModels;

        private readonly ImageEditorModule m_imageEditor;

        /// <summary>
        /// The sprite being edited; positions in m_frames are kept matching its frames list.
        /// </summary>
        private GMSprite m_resource;

        /// <summary>
        /// Raised through Throw with an argument array matching the delegate; the pre-change events
        /// fire before the frame or layer lists are altered, so listeners still see the old order.
        /// </summary>
        public WeakEvent<EmptyCallback> OnPreFrameOrderChange;
        public WeakEvent<EmptyCallback> OnPreLayerOrderChange;
        /// <summary>
        /// Raised at the end of RebuildFrameData, including the early return when the sprite has no
        /// frames.
        /// </summary>
        public WeakEvent<EmptyCallback> OnPostRebuiltImageData;
        public WeakEvent<LayerVisibilityCallback> OnLayerVisibilityChange;
        /// <summary>
        /// Receives the id of each layer removed by UpdateLayerCollection.
        /// </summary>
        public WeakEvent<LayerDeletedCallback> OnLayerDeleted;
        /// <summary>
        /// Receives the sprite-frame id of each frame removed by RebuildFrameData.
        /// </summary>
        public WeakEvent<LayerDeletedCallback> OnFrameDeleted;

        private int m_width;

        public int Width
        {
            get
            {
                return m_width;
            }
            private set
            {
                // A size above the maximum texture size is replaced with the error image's width;
                // SizeChanged is set only when the stored value actually changes and is never
                // cleared in this class.
                int _newVal = value <= TextureHelper.GetTextureMaxSize() ? value : ImageManager.ErrorImage.width;
                if (m_width != _newVal)
                {
                    m_width = _newVal;
                    SizeChanged = true;
                }
            }
        }

        private int m_height;

        public int Height
        {
            get
            {
                return m_height;
            }
            private set
            {
                // Same clamping rule as Width, using the error image's height.
                int _newVal = value <= TextureHelper.GetTextureMaxSize() ? value : ImageManager.ErrorImage.height;
                if (m_height != _newVal)
                {
                    m_height = _newVal;
                    SizeChanged = true;
                }
            }
        }

        public int FrameCount
        {
            get
            {
                // Zero before the list exists; otherwise counts slots, including null slots not
                // yet filled by LoadImages.
                return m_frames == null ? 0 : m_frames.Count;
            }
        }

        public List<ImageFrame> Frames { get { return m_frames; } }

        public GMSprite ResourceView
        {
            get
            {
                return m_resource;
            }
        }

        /// <summary>
        /// While true, 'frames' notifications from the sprite are ignored, so this class's own
        /// edits to the sprite frame list don't start RebuildFrameData.
        /// </summary>
        public bool IgnoreFramesCollection { get; set; }

        /// <summary>
        /// Set by the Width or Height setters whenever the stored size changes.
        /// </summary>
        internal bool SizeChanged { get; set; }

        public ImageData(ImageEditorModule _imageEditor, GMSprite _spriteRes)
        {
            m_imageEditor = _imageEditor;
            m_resource = _spriteRes;

            // Assigned through the setters so the texture-size limit applies from the start.
            Width = m_resource.width;
            Height = m_resource.height;

            int frameCount = m_resource.frames.Count;
            m_frames = new List<ImageFrame>(frameCount);
            // Null placeholders keep indices aligned with the sprite's frames until LoadImages
            // creates the ImageFrame objects.
            for (int i = 0; i < frameCount; i++)
                m_frames.Add(null);

            // Destroy removes this handler again.
            m_resource.StartWatchingForChange(OnResourceChanged);
            UpdateLayerModels();
        }

        private void UpdateLayerModels(List<GMImageLayer> _layers = null)
        {
            // A supplied list is used as is; otherwise the flat list with folders is read from the
            // sprite, and null becomes an empty list so later lookups return -1 instead of
            // failing.
            m_layerModels = _layers ?? m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList(true);
            if (m_layerModels == null)
                m_layerModels = new List<GMImageLayer>();

            m_layerModelsNoFolders = new List<GMImageLayer>();

            foreach (GMImageLayer _layer in m_layerModels)
            {
                // Removing before adding means a layer carried over from the previous list is
                // re-registered rather than given a second handler, provided removal of a
                // registered handler succeeds.
                _layer.StopWatchingForChange(OnLayerChanged);
                _layer.StartWatchingForChange(OnLayerChanged);

                // Folder layers are watched but kept out of the no-folder list, so they have no
                // per-frame layer index.
                if (_layer is GMImageFolderLayer)
                    continue;
                m_layerModelsNoFolders.Add(_layer);
            }
        }

        /// <summary>
        /// Unregisters the sprite and layer handlers, drops subscribers of three of the events and
        /// destroys every frame; the layer list is re-read from the sprite rather than taken from
        /// m_layerModels.
        /// </summary>
        public void Destroy()
        {
            if (m_resource != null)
            {
                m_resource.StopWatchingForChange(OnResourceChanged);
                foreach (GMImageLayer _layer in m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList(true))
                {
                    _layer.StopWatchingForChange(OnLayerChanged);
                }
            }

            OnPreFrameOrderChange = null;
            OnPreLayerOrderChange = null;
            OnLayerVisibilityChange = null;

            if (m_frames != null)
            {
                foreach (ImageFrame frame in m_frames)
                {
                    frame.Destroy();
                }
            }
        }

        /// <summary>
        /// Sets the image editor frame instance at _frameNum.
        /// </summary>
        /// <param name="_frameNum">The position of the frame to set in the image editor.</param>
        /// <param name="_frame">The frame instance to store at _frameNum.</param>
        internal void SetFrame(int _frameNum, ImageFrame _frame)
        {
            // Indices outside the list are ignored and the list is never grown.
            if (_frameNum >= 0 && _frameNum < m_frames.Count)
            {
                m_frames[_frameNum] = _frame;
            }
        }

        /// <summary>
        /// Gets the image editor frame instance at _frameNum.
        /// </summary>
        /// <returns>The frame instance at _frameNum.</returns>
        /// <param name="_frameNum">The position of the frame to get from the image editor.</param>
        public ImageFrame GetFrame(int _frameNum)
        {
            // An unfilled slot also returns null.
            if (_frameNum >= 0 && _frameNum < m_frames.Count)
            {
                return m_frames[_frameNum];
            }
            return null;
        }

        public IdReference GetFrameId(int _frameNum)
        {
            ImageFrame frame = GetFrame(_frameNum);
            // Null when the slot is empty or the frame has no sprite frame.
            return frame != null && frame.SpriteFrame != null ? frame.SpriteFrame.id : null;
        }

        public ImageFrame GetFrame(IdReference _frameId)
        {
            ImageFrame _imageFrame = null;
            // With no sprite frames the search is skipped; otherwise the result is the first frame
            // whose sprite-frame id equals _frameId, or null.
            if (0 < m_resource.frames.Count)
            {
                _imageFrame = m_frames.Find(delegate(ImageFrame _frame) { return _frame.SpriteFrame.id == _frameId; });
            }
            return _imageFrame;
        }

        public int GetFrameIndex(IdReference _frameId)
        {
            // Searches the sprite's frame list rather than m_frames and returns -1 when the id is
            // absent; the two agree whenever the lists are in step.
            return m_resource.frames.FindIndex(delegate(GMSpriteFrame _frame) { return _frame.id == _frameId; });
        }

        public int GetLayerIndex(IdReference _layerId)
        {
            // Returns the per-frame layer index, or -1 for folders and unknown ids.
            return m_layerModelsNoFolders.FindIndex(delegate(GMImageLayer _layer) { return _layer.id == _layerId; });
        }

        private void SetFrameIndices(bool bFlagTextureUpdate)
        {
            for (int i = 0; i < m_frames.Count; ++i)
            {
                // Example: frames [A,B] first get TempFrameIndex 0 and 1 from the pass with false;
                // after a frame N is inserted at 1, the pass with true finds B at position 2 with
                // stored 1 and marks it Dirty, while A keeps 0 and stays clean.
                var previousIdx = m_frames[i].TempFrameIndex;
                // Mark this frame as 'dirty' if the position in the curent frame collection doesn't match the position in the proposed new collection,
                // so that upon Finalize it will refresh its underlying texture. We're ASSUMING that this frame has not de-synced from its assigned
                // texture yet at this super-early time, but it's fine, since we're not going to allow the user to interact with the image list until
                // the setter is done setting.
                if (bFlagTextureUpdate && previousIdx != i)
                   m_frames[i].Dirty = true;
                m_frames[i].TempFrameIndex = i;
            }
        }

        /// <summary>
        /// Adds a frame to the image editor.
        /// </summary>
        /// <param name="_insertIndex">The index within the frame list of the image editor at which to add this frame.</param>
        /// <param name="_layerBitmaps">Optional layer bitmaps to copy the image contents from.</param>
        public void AddFrame(int _insertIndex, List<Bitmap32> _layerBitmaps, bool _modifySprite = true)
        {
            SetFrameIndices(false);  // This frame may have been inserted/moved, so refresh the frame indices, but don't flag as dirty yet.

            if (OnPreFrameOrderChange != null)
                OnPreFrameOrderChange.Throw(new object[0]);

            int newInsertIndex = _insertIndex;
            // An index below zero or past the end appends; with three frames, -1 or 7 becomes 3.
            if (_insertIndex < 0 || _insertIndex > m_frames.Count)
            {
                newInsertIndex = m_frames.Count;
            }

            if (_modifySprite)
            {
                // Makes the sprite's 'frames' notifications from the adapter call and the
                // reassignment below get ignored instead of rebuilding the frame data mid-edit.
                IgnoreFramesCollection = true;
                // The new sprite frame is taken to be the last entry and is moved to the insert
                // position; with three frames and index 3 the count becomes 4, the last index is 3
                // and no move happens.
                m_resource.adapter<GMSpriteAdapter>().AddFrame();
                // Now resort the resource frames
                if (newInsertIndex != m_resource.frames.Count - 1)
                {
                    // Unfortunately we can't do much else than resort the ResourceList instead of just swapping the instances within the list
                    ResourceList<GMSpriteFrame> lstFrames = m_resource.frames;
                    GMSpriteFrame frameLast = lstFrames[m_resource.frames.Count - 1];
                    lstFrames.RemoveAt(m_resource.frames.Count - 1);
                    lstFrames.Insert(newInsertIndex, frameLast);
                    m_resource.frames = lstFrames;  // Assign resource directly so that resource will be aware of the change.
                }
                IgnoreFramesCollection = false;
                AddFrame_Finalize(newInsertIndex, _layerBitmaps);
            }
            else
            {
                // With _modifySprite false the sprite already holds the frame at that index, as
                // when RebuildFrameData adds frames the sprite reported.
                AddFrame_Finalize(newInsertIndex, _layerBitmaps);
            }
        }

        private void AddFrame_Finalize(int _insertIndex, List<Bitmap32> _layerBitmaps)
        {
            // The sprite frame at _insertIndex is the one wrapped, so the sprite list must already
            // hold the new frame at that position.
            GMSpriteFrame newFrame = m_resource.frames[_insertIndex];
            ImageFrame frm = new ImageFrame(this, newFrame);
            if (_layerBitmaps != null)
            {
                // Supplied bitmaps replace the new frame's layer contents, matched by position in
                // the list.
                frm.ReplaceLayerBitmaps(_layerBitmaps, false);
            }
            m_frames.Insert(_insertIndex, frm);
            // This second index pass flags every frame whose position moved so its texture is
            // refreshed.
            SetFrameIndices(true);
        }

        /// <summary>
        /// Deletes the frame from the frame sequence.
        /// </summary>
        /// <param name="_frameIndex">The index of the frame to be deleted.</param>
        public List<Bitmap32> DeleteFrame(int _frameIndex)
        {
            SetFrameIndices(false);  // This frame may have been deleted/moved, so refresh the frame indices, but don't flag as dirty yet.

            if (OnPreFrameOrderChange != null)
                OnPreFrameOrderChange.Throw(new object[0]);

            // Bitmaps are collected before removal and returned in the list form AddFrame accepts;
            // _frameIndex must be valid for both lists, because List indexing throws
            // ArgumentOutOfRangeException otherwise.
            List<Bitmap32> bitmaps = m_frames[_frameIndex].GetLayerBitmaps(false);

            // The editor list is changed and reindexed before the sprite list, so frames after the
            // removed one are flagged dirty; the sprite edit runs under IgnoreFramesCollection so
            // it does not start RebuildFrameData.
            m_frames.RemoveAt(_frameIndex);
            SetFrameIndices(true);

            IgnoreFramesCollection = true;
            ResourceList<GMSpriteFrame> lstFrames = m_resource.frames;
            lstFrames.RemoveAt(_frameIndex);
            m_resource.frames = lstFrames;  // Assign resource directly so that resource will be aware of the change.
            IgnoreFramesCollection = false;

            return bitmaps;
        }

        /// <summary>
        /// Removes the layer at an index from every frame and returns the removed bitmaps, one per
        /// frame in frame order; a negative index returns null, after the pre-change event has
        /// already been raised.
        /// </summary>
        private List<Bitmap32> DeleteLayer(int layerIndex)
        {
            if (OnPreLayerOrderChange != null)
                OnPreLayerOrderChange.Throw(new object[0]);

            if (layerIndex >= 0)
            {
                List<Bitmap32> bitmaps = new List<Bitmap32>();
                foreach (ImageFrame frm in m_frames)
                {
                    bitmaps.Add(frm.DeleteLayer(layerIndex));
                }
                return bitmaps;
            }
            return null;
        }

        /// <summary>
        /// Moves layer _from to _to in every frame, so per-frame indices keep matching the layer
        /// list as UpdateLayerCollection reorders it.
        /// </summary>
        private void MoveLayer(int _from, int _to)
        {
            if (OnPreLayerOrderChange != null)
                OnPreLayerOrderChange.Throw(new object[0]);

            foreach (ImageFrame frm in m_frames)
            {
                frm.MoveLayer(_from, _to);
            }
        }

        /// <summary>
        /// Asks every frame to load images for the given layer indices; an empty list does nothing.
        /// </summary>
        private void LoadNewLayers(List<int> _newlayers)
        {
            if (_newlayers.Count > 0)
            {
                foreach (ImageFrame frm in m_frames)
                {
                    frm.LoadLayerImages(_newlayers);
                }
            }
        }

        /// <summary>
        /// Visibility affects every frame's composite, so all are marked dirty before listeners
        /// receive the layer index and new visibility.
        /// </summary>
        internal void SetLayerVisibility(int layerIndex, bool bVisible)
        {
            foreach (ImageFrame frm in m_frames)
            {
                frm.Dirty = true;
            }
            if (OnLayerVisibilityChange != null)
                OnLayerVisibilityChange.Throw(new object[] { layerIndex, bVisible });
        }

        internal int GetFrameIndex(ImageFrame imageFrame)
        {
            // -1 when the frame is not in the list.
            return m_frames.IndexOf(imageFrame);
        }

        /// <summary>
        /// Replaces every slot with a new ImageFrame for the sprite frame at the same index;
        /// FrameCount counts slots but the loop indexes the sprite list, so both must have the same
        /// length.
        /// </summary>
        internal void LoadImages(bool _bDeferLoad)
        {
            for (int i = 0; i < FrameCount; i++)
            {
                ImageFrame _newFrame = new ImageFrame(this, m_resource.frames[i]);
                m_frames[i] = _newFrame;
            }
            // update the layer model, because we may have loaded some new or different ones.
            UpdateLayerModels();
        }


        /// <summary>
        /// Loads layer images for each frame; every slot must already hold a frame, so LoadImages
        /// has to run first.
        /// </summary>
        internal void DoDeferredLoad()
        {
            for (int i = 0; i < FrameCount; i++)
            {
                m_frames[i].LoadLayerImages();
            }
        }

        /// <summary>
        /// Forces every frame to redraw, used after layer changes that alter all frames at once.
        /// </summary>
        public void SetAllFramesDirty()
        {
            foreach (ImageFrame frm in m_frames)
            {
                frm.Dirty = true;
            }
        }

        /// <summary>
        /// One render target the size of the image is created, shared by all frames and disposed
        /// after the loop; the result holds one merged bitmap per frame in frame order.
        /// </summary>
        internal List<Bitmap32> MergeLayers(IList<int> layerList)
        {
            if (OnPreLayerOrderChange != null)
                OnPreLayerOrderChange.Throw(new object[0]);

            TextureRef _renderTarget = TextureManager.CreateRenderTarget(new ImageRef(Width, Height, false), 0);

            List<Bitmap32> bmpList = new List<Bitmap32>();

            foreach (ImageFrame frm in m_frames)
            {
                bmpList.Add(frm.MergeLayers(layerList, _renderTarget));
            }

            _renderTarget.Dispose();
            return bmpList;
        }

        /// <summary>
        /// Layers are mapped to per-frame indices through the no-folder list and unmatched entries
        /// are dropped; for example [folder F, layer at index 2, layer at index 0] becomes [2, 0].
        /// </summary>
        public List<Bitmap32> MergeLayers(IList<GMImageLayer> _layerList)
        {
            // convert the layers into a list of indices
            List<int> intList = new List<int>(_layerList.Count);
            foreach (GMImageLayer _layer in _layerList)
            {
                int idx = m_layerModelsNoFolders.IndexOf(_layer);
                if (idx != -1)
                    intList.Add(idx);
            }

            return MergeLayers(intList);
        }

        /// <summary>
        /// Returns a clone of the layer's bitmap, or null when the frame has no layer at that index
        /// or the layer has no bitmap.
        /// </summary>
        internal Bitmap32 DuplicateLayerBitmaps(ImageFrame _frame, int _layerIndex)
        {
            ImageLayer layer = _frame.GetLayer(_layerIndex);
            Bitmap32 bmp = null;
            if (layer != null)
            {
                bmp = layer.m_bitmap != null ? layer.m_bitmap.Clone() : null;
            }
            return bmp;
        }

        internal void SetNewLayerBitmaps(ImageFrame _frame, GMImageLayer _layer, Bitmap32 _bitmap)
        {
            // The layer is found with IndexOf rather than by id, and a layer not in the no-folder
            // list leaves the frame unchanged.
            int _layerIdx = m_layerModelsNoFolders.IndexOf(_layer);
            if (_layerIdx != -1)
            {
                _frame.ChangeLayerBitmap(_layerIdx, _bitmap, true);
            }
        }

        private void OnResourceChanged(object _sender, string _propertyName)
        {
            // Each property name maps to one refresh; other names are ignored.
            switch (_propertyName)
            {
                case "frames":
                    if (!IgnoreFramesCollection)
                        RebuildFrameData();
                    break;
                case "layers":
                    // Skipped while LayerView.m_tree has IgnoreBoundPropertyChange set.
                    if (!m_imageEditor.LayerView.m_tree.IgnoreBoundPropertyChange)
                        UpdateLayerCollection();
                    break;
                case "width":
                    // Width and height go through the setters, so the texture-size limit and
                    // SizeChanged apply.
                    Width = m_resource.width;
                    break;
                case "height":
                    Height = m_resource.height;
                    break;
            }
        }

        private void OnLayerChanged(object _sender, string _propertyName)
        {
            GMImageLayer _layer = _sender as GMImageLayer;
            if (_layer == null)
                return;

            switch (_propertyName)
            {
                // Update every frame if layer visibility changed
                case "hierarchyVisible":
                    {
                        // Folder layers give -1 here and are ignored, since frames only hold
                        // non-folder layers.
                        int _layerIdx = GetLayerIndex(_layer, false);
                        if (_layerIdx >= 0)
                        {
                            SetLayerVisibility(_layerIdx, _layer.visible);
                        }
                    }
                    break;
                case "opacity":
                case "blendMode":
                    // Opacity and blend mode change how layers combine, so every frame is redrawn.
                    SetAllFramesDirty();
                    break;
            }
        }

        /// <summary>
        /// Diffs the sprite's current layers against the previous no-folder list and applies the
        /// difference to every frame: new layers are inserted, moved layers moved, and surplus
        /// layers deleted from the end. The previous list is edited in place to mirror each frame
        /// change, so its indices equal the frames' layer indices throughout. Example: old [A,B,C],
        /// new [C,A]: C moves from 2 to 0 giving [C,A,B], A is already at 1, then B at index 2 is
        /// deleted.
        /// </summary>
        private void UpdateLayerCollection()
        {
            List<GMImageLayer> _oldLayers = m_layerModelsNoFolders;
            List<GMImageLayer> _newLayers = m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList(true);

            List<GMImageLayer> _newLayersNoFolders = _newLayers == null ? new List<GMImageLayer>() : _newLayers.Where(_l => !(_l is GMImageFolderLayer)).ToList();
            List<int> _loadedLayers = new List<int>();

            // Move layers or add new layers as we go
            for (int i = 0; i < _newLayersNoFolders.Count; i++)
            {
                GMImageLayer _newLayer = _newLayersNoFolders[i];
                IdReference layerid = _newLayer.id;
                // Layers are matched by id, so a different object with the same id counts as the
                // same layer.
                int idx = _oldLayers.FindIndex(_layer => _layer.id == layerid);

                if (idx < 0)
                {
                    AddLayer(i, _newLayersNoFolders[i]);
                    _oldLayers.Insert(i, _newLayer);
                    // Positions of inserted layers are recorded so only their images are loaded
                    // afterwards.
                    _loadedLayers.Add(i);
                }
                else if(idx != i)
                {
                    MoveLayer(idx, i);
                    _oldLayers.RemoveAt(idx);
                    // Appends when i lies past the end after the removal, otherwise inserts at i.
                    if(i > _oldLayers.Count)
                    {
                        _oldLayers.Add(_newLayer);
                    }
                    else
                    {
                        _oldLayers.Insert(i, _newLayer);
                    }
                }
            }


            // At this point, everything should be moved to where it should be, and all we have to remove is a few hanging layers in the wrong sequence.
            if (_oldLayers.Count - _newLayersNoFolders.Count > 0)
            {
                // Walking from the end keeps lower indices valid while deleting; each removed
                // layer also loses its change handler and is announced by id.
                for (int i = _oldLayers.Count - 1; i >= _newLayersNoFolders.Count; --i)
                {
                    GMImageLayer layerDeleted = _oldLayers[i];
                    layerDeleted.StopWatchingForChange(OnLayerChanged);
                    DeleteLayer(i);
                    if (OnLayerDeleted != null)
                        OnLayerDeleted.Throw(new object[] { layerDeleted.id });
                }
            }

            // Layer models are rebuilt from the same new list before the added layers' images load
            // and all frames are flagged for redraw.
            UpdateLayerModels(_newLayers);
            LoadNewLayers(_loadedLayers);
            SetAllFramesDirty();
        }

        /// <summary>
        /// Brings m_frames in line with the sprite after an outside change: frames whose id
        /// vanished are removed and announced, frames the sprite gained are added at their sprite
        /// positions, LoadImages then recreates every slot, and the list is finally reordered to
        /// match the sprite.
        /// </summary>
        private void RebuildFrameData()
        {
            // Get rid of removed frames
            var deletedFrames = m_resource.frames.Count == 0 ? m_frames : m_frames.Where(_f => m_resource.frames.All(_ff => _ff.id != _f.SpriteFrame.id)).ToList();
            foreach (ImageFrame _frame in deletedFrames.ToList())
            {
                m_frames.Remove(_frame);
                if (OnFrameDeleted != null)
                    OnFrameDeleted.Throw(new object[] { _frame.SpriteFrame.id });
            }

            if (m_resource.frames.Count == 0)
            {
                if (OnPostRebuiltImageData != null)
                    OnPostRebuiltImageData.Throw(new object[0]);
                return;
            }

            // Add new frames
            foreach (GMSpriteFrame _oldFrame in m_resource.frames.Where(_f => m_frames.All(_i => _i.SpriteFrame.id != _f.id)))
            {
                // AddFrame runs without modifying the sprite, since the sprite already has this
                // frame at resFrameIdx.
                int resFrameIdx = m_resource.frames.IndexOf(_oldFrame);
                AddFrame(resFrameIdx, null, false);
            }
            // Recreates every frame object from the sprite, replacing both the instances added
            // above and the surviving ones.
            LoadImages(false);

            // Fix order of new frames
            if (OnPreFrameOrderChange != null)
                OnPreFrameOrderChange.Throw(new object[0]);

            // Each frame is placed at its sprite frame's index; every remaining frame's id must be
            // present in the sprite, since FindIndex returns -1 otherwise and the array assignment
            // throws.
            ImageFrame[] newFrames = new ImageFrame[m_frames.Count];
            foreach (ImageFrame frame in m_frames.ToList())
            {
                int frameIdx = m_resource.frames.FindIndex((_f) => _f.id == frame.SpriteFrame.id);
                newFrames[frameIdx] = frame;
            }
            m_frames = newFrames.ToList();
            if (OnPostRebuiltImageData != null)
                OnPostRebuiltImageData.Throw(new object[0]);

        }

        public bool GetLayerVisible(int _layerIndex)
        {
            // An index outside the list counts as visible.
            return _layerIndex < 0 || _layerIndex >= m_layerModelsNoFolders.Count || GetLayerVisible(m_layerModelsNoFolders[_layerIndex]);
        }

        public bool GetLayerLocked(int _layerIndex)
        {
            // An index outside the list counts as unlocked.
            return _layerIndex >= 0 && _layerIndex < m_layerModelsNoFolders.Count && GetLayerLocked(m_layerModelsNoFolders[_layerIndex]);
        }

        public bool GetLayerLockedOrHidden(int _layerIndex)
        {
            // An index outside the list counts as neither locked nor hidden.
            return _layerIndex >= 0 && _layerIndex < m_layerModelsNoFolders.Count && GetLayerLockedOrHidden(m_layerModelsNoFolders[_layerIndex]);
        }

        public bool GetLayerLocked(GMImageLayer _layer)
        {
            // Read from the layer's adapter on every call; nothing is cached here.
            return _layer.adapter<GMImageLayerAdapter>().IsHierarchicallyLocked();
        }

        public bool GetLayerLockedOrHidden(GMImageLayer _layer)
        {
            // True when the adapter reports the layer locked or its hierarchyVisible flag is
            // false.
            return _layer.adapter<GMImageLayerAdapter>().IsHierarchicallyLocked() || !_layer.adapter<GMImageLayerAdapter>().hierarchyVisible;
        }

        /// <summary>
        /// Returns the folders enclosing a layer, innermost first, by searching m_layerModels;
        /// empty when the match is found at top level or not at all.
        /// </summary>
        private List<GMImageLayer> FindParents(GMImageLayer _layer)
        {
            List<GMImageLayer> _parents = new List<GMImageLayer>();
            FindParents(m_layerModels, _parents, _layer);
            return _parents;
        }

        /// <summary>
        /// Depth-first search that stops at the first id match; folders are appended as the
        /// recursion unwinds, so for layer L in folder G inside folder F, reached through F, the
        /// result is [G, F].
        /// </summary>
        private bool FindParents(System.Collections.Generic.IReadOnlyList<GMImageLayer> _layerList, List<GMImageLayer> _parents, GMImageLayer _layer)
        {
            foreach (GMImageLayer _sublayer in _layerList)
            {
                if (_layer.id == _sublayer.id)
                {
                    return true;
                }
                GMImageFolderLayer _folderLayer = _sublayer as GMImageFolderLayer;
                if (_folderLayer != null && _folderLayer.layers != null && FindParents(_folderLayer.layers, _parents, _layer))
                {
                    _parents.Add(_folderLayer);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Inserts the layer at the index in every frame after the pre-change event; a negative
        /// index leaves frames untouched.
        /// </summary>
        internal void AddLayer(int layerIndex, GMImageLayer _layer)
        {
            if (OnPreLayerOrderChange != null)
                OnPreLayerOrderChange.Throw(new object[0]);

            if (layerIndex >= 0)
            {
                foreach (ImageFrame frm in m_frames)
                {
                    frm.AddLayer(layerIndex, _layer);
                }
            }
        }

        public bool GetLayerVisible(GMImageLayer _layer)
        {
            return _layer.adapter<GMImageLayerAdapter>().hierarchyVisible;
        }

        internal int GetLayerIndex(GMImageLayer _layer, bool _includeFolders)
        {
            // Searches the list with folders when _includeFolders is true, otherwise the per-frame
            // index list; matches by id and returns -1 when absent.
            return (_includeFolders ? m_layerModels : m_layerModelsNoFolders).FindIndex(delegate (GMImageLayer _l) { return _l.id == _layer.id; });
        }

        /// <summary>
        /// Changes the canvas size without scaling: content is placed by _offsetDir, cropped where
        /// the canvas shrinks and padded where it grows; an identical size returns early, and only
        /// the local Width and Height are assigned, through the clamping setters.
        /// </summary>
        internal void ResizeImageCanvas(int _width, int _height, int _offsetDir)
        {
            if (_width == Width && _height == Height)
                return;

            ipoint _anchorOffset;
            irect _srcRect;
            CalculateResize(Width, Height, _width, _height, _offsetDir, out _anchorOffset, out _srcRect);

            foreach (ImageFrame frame in m_frames)
            {
                frame.ResizeImageCanvas(_width, _height, _anchorOffset, _srcRect);
            }

            Width = _width;
            Height = _height;
        }

        internal void CropImageCanvas(irect _cropRect)
        {
            // The source region is clamped to the current image, but the new size is the unclamped
            // crop size, so a crop reaching past the image gives a canvas larger than the copied
            // area; content lands at the top-left.
            irect _srcRect = ImageUtils.ClampRegion(_cropRect, Width, Height);
            ipoint _anchorOffset = new ipoint(0, 0);

            int _width = _cropRect.w;
            int _height = _cropRect.h;

            foreach (ImageFrame frame in m_frames)
            {
                frame.ResizeImageCanvas(_width, _height, _anchorOffset, _srcRect);
            }

            Width = _width;
            Height = _height;
        }

        internal void RotateImageCanvas(int _rotateDegrees)
        {
            // Only quarter turns are accepted, so 0, 180 and any other angle do nothing; 90 gives
            // direction 1 and -90 gives -1.
            if (_rotateDegrees != -90 && _rotateDegrees != 90)
                return;

            int _direction = _rotateDegrees >= 0 ? 1 : -1;
            foreach (ImageFrame _frame in m_frames)
            {
                _frame.RotateImageCanvas(_direction);
            }
            int _newWidth = Height;
            int _newHeight = Width;
            // The swapped size is written to the sprite, not to Width and Height; the local values
            // follow when the sprite reports 'width' and 'height' through OnResourceChanged.
            m_resource.width = _newWidth;
            m_resource.height = _newHeight;
        }

        internal void FlipMirrorFrames(bool _bFlip, IdReference _frameId)
        {
            // A null id flips or mirrors every frame; otherwise only the matching frame, and an
            // unknown id does nothing.
            if (_frameId == null)
            {
                foreach (ImageFrame _frame in m_frames)
                {
                    _frame.FlipMirror(_bFlip);
                }
            }
            else
            {
                ImageFrame _frame = GetFrame(_frameId);
                if (_frame != null)
                    _frame.FlipMirror(_bFlip);
            }
        }

        /// <summary>
        /// Computes where kept content goes on the new canvas (_destPt) and which part of the old
        /// image is kept (_srcRect). Each axis is anchored at its start (-1), its end (1) or
        /// centred (0), and the kept size per axis is the smaller of old and new.
        /// </summary>
        public static void CalculateResize(int _currWidth, int _currHeight, int _newWidth, int _newHeight, int _offsetDir, out ipoint _destPt, out irect _srcRect)
        {

            int _oldW = _currWidth;
            int _oldH = _currHeight;

            ipoint _offsets = new ipoint();
            irect _sourceRect = new irect();
            int _horizDir = 0;    //horizontal direction with which to resize
            int _vertDir = 0;     //vertical direction with which to resize

            // Directions not listed here, and unknown values, leave horizontal centring.
            switch (_offsetDir)
            {
                case (int)ResizeDirection.UpLeft:
                case (int)ResizeDirection.Left:
                case (int)ResizeDirection.DownLeft:
                    _horizDir = -1;
                    break;
                case (int)ResizeDirection.Up:
                case (int)ResizeDirection.Down:
                    {
                        // Set to 0, which is leave the horizontal where it is. This is effectively the same as setting it to 1.
                        _horizDir = 0;
                        break;
                    }
                case (int)ResizeDirection.UpRight:
                case (int)ResizeDirection.Right:
                case (int)ResizeDirection.DownRight:
                    _horizDir = 1;
                    break;
            }

            // Relies on the numeric order of ResizeDirection: values up to UpRight anchor the top,
            // values from DownLeft upward anchor the bottom, and those in between centre
            // vertically.
            if (_offsetDir <= (int)ResizeDirection.UpRight)
            {
                _vertDir = -1;
            }
            else if (_offsetDir >= (int)ResizeDirection.DownLeft)
            {
                _vertDir = 1;
            }

            _sourceRect.w = Math.Min(_newWidth, _oldW);
            _sourceRect.h = Math.Min(_newHeight, _oldH);


            if (_horizDir < 0)
            {
                _offsets.x = 0;
                _sourceRect.x = 0;
            }
            else if (_horizDir > 0)
            {
                // End anchor: growing from 60 to 100 gives offset 40 and source x 0; shrinking
                // from 100 to 60 gives offset 0 and source x 40.
                _offsets.x = Math.Max(_newWidth - _oldW, 0);
                _sourceRect.x = Math.Max(_oldW - _sourceRect.w, 0);
            }
            else
            {
                // Centred with integer halves: 100 to 60 keeps columns 20 to 79 at offset 0, and
                // 10 to 15 places the content at offset 2.
                _offsets.x = Math.Max((_newWidth - _oldW) / 2, 0);
                _sourceRect.x = Math.Max((_oldW - _sourceRect.w) / 2, 0);
            }

            if (_vertDir < 0)
            {
                _offsets.y = 0;
                _sourceRect.y = 0;
            }
            else if (_vertDir > 0)
            {
                _offsets.y = Math.Max(_newHeight - _oldH, 0);
                _sourceRect.y = Math.Max(_oldH - _sourceRect.h, 0);
            }
            else
            {
                _offsets.y = Math.Max((_newHeight - _oldH) / 2, 0);
                _sourceRect.y = Math.Max((_oldH - _sourceRect.h) / 2, 0);
            }

            _destPt = _offsets;
            _srcRect = _sourceRect;
        }

        /// <summary>
        /// Resamples every frame to the new size with the given interpolator; an identical size
        /// returns early, and only the local Width and Height are assigned.
        /// </summary>
        internal void ScaleImageCanvas(int _width, int _height, IInterpolator _interp)
        {
            if (_width == Width && _height == Height)
                return;

            foreach (ImageFrame frame in m_frames)
            {
                frame.ScaleImageCanvas(_width, _height, _interp);
            }

            Width = _width;
            Height = _height;
        }

        /// <summary>
        /// Restores a snapshot from GetImageState; a snapshot with a different frame count is
        /// ignored entirely.
        /// </summary>
        internal void ReplaceImage(ImageState _state)
        {
            if (_state.FrameCount != FrameCount)
            {
                return;
            }

            for (int i = 0; i < FrameCount; i++)
            {
                ImageFrame frame = Frames[i];

                List<Bitmap32> frameLayers = new List<Bitmap32>(m_resource.frames.Count);
                // Layers are taken for the sprite's current flat layer count, so each snapshot
                // array must have at least that many entries or indexing throws.
                for (int l = 0, count = m_resource.adapter<GMSpriteAdapter>().flatLayerCount; l < count; l++)
                {
                    frameLayers.Add(_state.BitmapData[i][l]);
                }
                frame.ReplaceLayerBitmaps(frameLayers, true);
            }

            // The size is written both locally, through the clamping setters, and to the sprite.
            Width = _state.Width;
            Height = _state.Height;
            GMSprite _res = m_resource;
            _res.width = _state.Width;
            _res.height = _state.Height;
        }

        /// <summary>
        /// Captures the current size and layer bitmaps for a later ReplaceImage.
        /// </summary>
        internal ImageState GetImageState()
        {
            return new ImageState(this);
        }
    }
}
