using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.SpriteEditor.Resize;
#nullable enable

/// <summary>
/// Static helpers that bring sprite frames to a common size and apply canvas resize, crop and scale
/// to every frame and layer as one undoable step.
/// </summary>
internal class SpriteResizeHelper
{
    /// <summary>
    /// Snapshot of one layer image's pixels, taken so an undo can restore it exactly.
    /// </summary>
    private struct ImageStub            
    {
        public readonly int Height;
        public readonly int Width;
        public readonly uint[] Data;

        public ImageStub(int _width, int _height, uint[] _data) 
        { 
            Height = _height;
            Width = _width;
            Data = _data;
        }
    }

    /// <summary>
    /// Intercepts the add images flow with a dialog which allows the user to resize (all) images to the same size,
    /// before actually adding them.
    /// </summary>
    /// <param name="_sprite">The sprite to add the images to.</param>
    /// <param name="_dialog">The dialog which allows the user to perform a resize/scale</param>
    /// <param name="_filenames">The filenames of the images to resize.</param>
    /// <param name="_import">True if the data should be imported normally, false if added as regular frames.</param>
    /// <param name="_showDialog">A function which will be called to display the dialog, return false to not show it.</param>
    /// <param name="_onComplete">Callback which will get called when the dialog is closed, for cleanup or whatever.</param>
    /// <param name="_yyImages">The TelvoTias loaded as part of this method. Null if no images got loaded.</param>
    /// <returns>True if the dialog flow is intercepted.</returns>
    public static bool AddImagesWithResizeDialog(GMSprite _sprite, SpriteResizeDialog _dialog, 
        IReadOnlyList<string> _filenames, bool _import,
        Func<bool> _showDialog,
        Action? _onComplete, 
        out Dictionary<string, TelvoTia>? _yyImages)
    {
        // Assigned first so every early return leaves the out parameter null.
        _yyImages = null;
        
        if (_sprite.type == eGMSpriteType.Flex)
        {
            //this is not supported here yet.
            return false;
        }
        
        // On import the sprite's current size is ignored and the first loaded image sets the
        // target; otherwise every image must match the existing sprite size.
        int targetWidth = _import ? -1 : _sprite.width;
        int targetHeight = _import ? -1 : _sprite.height;

        bool discrepancy = false;
        IList<TelvoTia> images = new List<TelvoTia>(_filenames.Count);

        //Expand any macros so we can get an actual width and height out of this thing
        List<string> filesExpanded = _filenames.Select(MacroExpansion.Expand).ToList();
        // Checked before any loading, so an unsupported file means nothing is loaded and _yyImages
        // stays null.
        if (filesExpanded.Any(_fname => !TelvoTia.HasSupportedExtension(_fname)))
        {
            //Don't resize if any extensions are unsupported - it'll fail anyway
            //Let the immediate add process handle this more gracefully.
            return false;
        }
        
        Dictionary<string, TelvoTia> yyImages;

        // Loading runs in parallel only from four files up. A ConcurrentBag collects the results
        // because Dictionary is not safe for concurrent writes.
        if (_filenames.Count >= 4)
        {
            ConcurrentBag<KeyValuePair<string, TelvoTia>> loadedImages = new();
            Parallel.ForEach(filesExpanded, (_fname, _state) =>
            {
                TelvoTia? img = TelvoTia.FromFilename(_fname);

                if (img != null)
                    loadedImages.Add(new KeyValuePair<string, TelvoTia>(_fname, img));

                return;
            });

            // Keys are expanded file names, so two entries that expand to the same path throw
            // here; the sequential branch below lets the later one overwrite instead.
            yyImages = new Dictionary<string, TelvoTia>(loadedImages.ToArray());
        }
        else
        {
            yyImages = new Dictionary<string, TelvoTia>(filesExpanded.Count);
            foreach (string fname in filesExpanded)
            {
                TelvoTia? img = TelvoTia.FromFilename(fname);
                if (img != null)
                {
                    yyImages[fname] = img;
                }
            }
        }

        _yyImages = yyImages;
        
        // Goes over the expanded list, not the dictionary, so images keep the order the user chose
        // whichever loading branch ran.
        foreach (string fname in filesExpanded)
        {
            yyImages.TryGetValue(fname, out TelvoTia? image);
            // Files that failed to load are skipped without error and count toward neither the
            // image list nor the size comparison.
            if (image == null)
                continue;
            
            images.Add(image);

            // Once a mismatch is found the size check stops, but the loop continues so every
            // loaded image is still collected for resizing.
            if (discrepancy)
                continue;

            int width = image.Width;
            int height = image.Height;

            if (targetWidth == -1)
            {
                targetWidth = width;
                targetHeight = height;
            }
            else
            {
                // Width and height both count: 32x32 followed by 32x64 is a mismatch.
                discrepancy = width != targetWidth || height != targetHeight;
            }
        }

        //Don't need to show the dialog if no resize is required
        if (!discrepancy)
            return false;

        if (_import)
        {
            // A single import can never reach this point, because one image cannot differ from the
            // size it set itself.
            if (_filenames.Count == 1)
            {
                //Single import with a dialog? This should probably NOT be a thing.
                return false;
            }
            
            //for multi-import, import the first file to prime the data set for subsequent callbacks to work with
            _sprite.ImportImageFiles(new List<string> { _filenames[0] });
        }

        // Runs each time the user confirms a resize. On import it first empties the sprite, so the
        // frames primed above are replaced rather than added to.
        InterceptResizeCallback? interceptResize = (_w, _h, _anchor) =>
        {
            if (_import)
            {
                //Clean sprite again
                _sprite.frames.Clear();
                _sprite.layers.Clear();
            }
            
            // Size is set while events are suppressed, and the two change events are raised
            // afterwards so listeners never see width updated without height.
            _sprite.EventsSuppressed = true;
            _sprite.width = _w;
            _sprite.height = _h;
            _sprite.EventsSuppressed = false;
            _sprite.Throw_Change("width");
            _sprite.Throw_Change("height");

            List<TelvoTia> newImages = new List<TelvoTia>(images.Count);
            foreach (TelvoTia image in images)
            {
                // One source image may yield several frames, hence AddRange.
                TelvoTia[]? newImage = ImageResizeHelper.ResizeImage(image, _w, _h, _anchor);
                if (newImage != null)
                    newImages.AddRange(newImage);
            }

            //_sprite.AddImages will clean the last image in the event of truly not adding anything, so no dead end
            _sprite.adapter<GMSpriteAdapter>().AddImages(newImages);

            // Clearing the history here means the import cannot be undone back to the primed or
            // empty state.
            if (_import)
            {
                //Clear the history so the import counts as the first 'state'
                _sprite.project?.ProjectUndo?.Clear(_sprite, false);
            }
            return true;
        };

        // Same flow as the resize callback, but on import frames and layers are set to null rather
        // than cleared.
        InterceptScaleCallback? interceptScale = (_w, _h, _interpolation) =>
        {
            if (_import)
            {
                //Clean sprite again
                _sprite.frames = null;
                _sprite.layers = null;
            }
            
            _sprite.EventsSuppressed = true;
            _sprite.width = _w;
            _sprite.height = _h;
            _sprite.EventsSuppressed = false;
            _sprite.Throw_Change("width");
            _sprite.Throw_Change("height");
            
            List<TelvoTia> newImages = new List<TelvoTia>(images.Count);
            foreach (TelvoTia image in images)
            {
                TelvoTia[]? newImage = ImageResizeHelper.ScaleImage(image, _w, _h, _interpolation);
                if (newImage != null)
                    newImages.AddRange(newImage);
            }
            
            _sprite.adapter<GMSpriteAdapter>().AddImages(newImages);

            if (_import)
            {
                //Clear the history so the import counts as the first 'state'
                _sprite.project?.ProjectUndo?.Clear(_sprite, false);
            }
            return true;
        };

        // If the dialog is not shown no callbacks are hooked, yet true is still returned, so the
        // caller's normal add is skipped and _onComplete never runs.
        if (_showDialog())
        {
            //Chain in actions for both resize and scale callbacks
            _dialog.OnInterceptResizeCallback.DoEveryTime(interceptResize);
            _dialog.OnInterceptScaleCallback.DoEveryTime(interceptScale);

            //Cleanup on close
            _dialog.OnDialogClosed.DoOnce(() =>
            {
                // The callbacks are added on every call, so they must be removed on close or a
                // later dialog would run stale handlers against this sprite.
                _dialog.OnInterceptResizeCallback.Remove(interceptResize);
                _dialog.OnInterceptScaleCallback.Remove(interceptScale);

                _onComplete?.Invoke();
            });
        }
        
        return true;

    }

    /// <summary>
    /// This is the 'master' function for canvas resize/scale/crop
    /// The actual specific canvas manipulation operation is performed within
    /// </summary>

    private static void TransformSprite(int _newWidth, int _newHeight,
        GMSprite _sprite,
        bool _origin,
        string _message,
        Action<GMImageLayer> _foreachLayer,
        Action? _preOp,
        Action? _postOp,
        ipoint? _setOrigin = null,
        irect? _setBbox = null)
    {
        //Store current size for undo
        int oldWidth = _sprite.width;
        // Old size and origin are captured outside the actions so undo restores the state from
        // before the first do, even after a redo.
        int oldHeight = _sprite.height;

        int oldOrigX = _sprite.sequence.xorigin;
        int oldOrigY = _sprite.sequence.yorigin;

        ipoint? setOrigin = _setOrigin;

        irect? setBbox = _setBbox;
        irect? oldBbox = null;
        // The old bounding box is kept only when a new one is set, so undo touches the bbox only
        // in that case.
        if (_setBbox != null)
            oldBbox = new irect(_sprite.bbox_left, _sprite.bbox_top, _sprite.bbox_right, _sprite.bbox_bottom);
        
        IDictionary<GMSpriteFrame, IDictionary<GMImageLayer, ImageStub>>? layers = null;

        Action? doOperation = () =>
        {
            _preOp?.Invoke();

            // An explicit origin takes precedence over proportional scaling of the origin.
            if (setOrigin != null)
            {
                _sprite.sequence.xorigin = setOrigin.x;
                _sprite.sequence.yorigin = setOrigin.y;
            } 
            
            else if (_origin)
            {
                //Shift the origin position correspondingly
                
                //We calculate the ratio between the new size and the old size so we can scale
                //the origin proportionately (just based on size). So a point that was at 50/100 will now be at 100/200.

                if (_sprite.origin == eOrigin.Custom)
                {
                    //origins only matter in custom mode
                    float ratioWidth = (float)_newWidth / oldWidth;
                    // Division by an old width or height of zero gives Infinity or NaN here.
                    // Casting to int truncates, so 33 scaled by 1.5 becomes 49, not 50.
                    float ratioHeight = (float)_newHeight / oldHeight;

                    _sprite.sequence.xorigin = ((int)(_sprite.sequence.xorigin * ratioWidth));
                    _sprite.sequence.yorigin = ((int)(_sprite.sequence.yorigin * ratioHeight));
                }
            }

            if (setBbox != null)
            {
                _sprite.bbox_left = setBbox.left;
                _sprite.bbox_right = setBbox.right;
                _sprite.bbox_top = setBbox.top;
                _sprite.bbox_bottom = setBbox.bottom;
            }

            // Size changes before the layers are snapshotted and transformed, so _foreachLayer
            // sees the new size on the sprite.
            _sprite.EventsSuppressed = true;
            _sprite.width = _newWidth;
            _sprite.height = _newHeight;
            _sprite.EventsSuppressed = false;
            _sprite.Throw_Change("width");
            _sprite.Throw_Change("height");

            //Take a snapshot of all frames so that we know we can change them to the original state if the
            //user undoes this change
            //If we don't do this and a user resizes and then changes the frame count, they'll end up with
            //broken sprites due to layer IDs not being consistent. Resizing the sprite back to its original
            //size won't solve for this because the resize itself also breaks.
            if (0 < _sprite.frames.Count) //frame count might be 0 if resize is called from a serialize
            {
                // The snapshot is retaken on every do, including redo, so undo always restores the
                // pixels from just before that run.
                layers = new Dictionary<GMSpriteFrame, IDictionary<GMImageLayer, ImageStub>>();

                List<GMImageLayer> layerList = _sprite.adapter<GMSpriteAdapter>().GetFlatLayerList();
                
                foreach (GMImageLayer layer in layerList)
                {
                    foreach (GMSpriteFrame frame in _sprite.frames)
                    {
                        if (!layers.ContainsKey(frame))
                        {
                            layers.Add(frame, new Dictionary<GMImageLayer, ImageStub>());
                        }
                        if (_sprite.type != eGMSpriteType.Flex)
                        {
                            GMSpriteBitmap image = (GMSpriteBitmap)frame.adapter<GMSpriteFrameAdapter>().GetLayerImage(layer);
                            // Images that are not loaded are reloaded first so the snapshot holds
                            // real pixel data.
                            if (image.adapter<GMSpriteBitmapAdapter>().ImageRef == null || !image.adapter<GMSpriteBitmapAdapter>().ImageRef.IsLoaded)
                                image.adapter<GMSpriteBitmapAdapter>().Reload();

                            layers[frame].Add(layer, new ImageStub(
                                image.adapter<GMSpriteBitmapAdapter>().ImageRef!.width,
                                image.adapter<GMSpriteBitmapAdapter>().ImageRef.height,
                                image.adapter<GMSpriteBitmapAdapter>().ImageRef.Raw));
                        }
                    }
                }
                
                // Layers are transformed only after every layer of every frame has been
                // snapshotted.
                foreach (GMImageLayer layer in layerList)
                {
                    _foreachLayer.Invoke(layer);
                }
                
                _sprite.adapter<GMSpriteAdapter>().RecompositeFrames();
                _sprite.Throw_Change("frames");
            }

            _postOp?.Invoke();
        };            

        Action? undoOperation = () =>
        {
            _sprite.EventsSuppressed = true;
            _sprite.width = oldWidth;
            _sprite.height = oldHeight;
            _sprite.EventsSuppressed = false;
            _sprite.Throw_Change("width");
            _sprite.Throw_Change("height");

            // The origin is restored only when this operation could have changed it.
            if (_origin || setOrigin != null)
            {
                _sprite.sequence.xorigin = oldOrigX;
                _sprite.sequence.yorigin = oldOrigY;
            }

            if (oldBbox != null)
            {
                _sprite.bbox_left = oldBbox.left;
                _sprite.bbox_right = oldBbox.right;
                _sprite.bbox_top = oldBbox.top;
                _sprite.bbox_bottom = oldBbox.bottom;
            }

            if (0 < _sprite.frames.Count)
            {
                // Without a snapshot there is nothing to restore. Size, origin and bbox have been
                // reverted by this point, but pixels have not.
                if (layers == null)
                {
                    Log.WriteLine(eLog.Default, "Undo was probably called before do - sprite resize canvas");
                    return;
                }

                //Iterate over each layer and each frame
                List<GMImageLayer> layerList = _sprite.adapter<GMSpriteAdapter>().GetFlatLayerList();
                
                foreach (GMSpriteFrame frame in _sprite.frames)
                {
                    // Frames or layers added after the snapshot have no stub and are left
                    // unchanged.
                    if (_sprite.type != eGMSpriteType.Flex && layers.TryGetValue(frame, out IDictionary<GMImageLayer, ImageStub>? layerStubs))
                    {
                        foreach (GMImageLayer layer in layerList)
                        {
                            if (!layerStubs.TryGetValue(layer, out ImageStub stub)) 
                                continue;
                            
                            var image = (GMSpriteBitmap)frame.adapter<GMSpriteFrameAdapter>().GetLayerImage(layer);

                            image.adapter<GMSpriteBitmapAdapter>().Update(stub.Width, stub.Height, stub.Data);
                        }
                    }
                }
                
                _sprite.adapter<GMSpriteAdapter>().RecompositeFrames();
                _sprite.Throw_Change("frames");
            }
        };
        
        // Registering the action does not run it, so do is called once directly below.
        UndoManager.UndoableAction(_message, undoOperation, doOperation);
        
        //Don't forget to do the operation! It wasn't created by the user, but by us.
        doOperation();
    }
    

    /// <summary>
    /// Resizes a sprite's canvas, including all frames.
    /// Also handles origin position.
    /// </summary>
    public static void ResizeCanvas(int _newWidth, int _newHeight, eAnchor _anchor, 
        GMSprite _sprite, bool _origin,
        Action? _preOp = null, Action? _postOp = null)
    {
        // Nothing happens when the size is unchanged, so no undo entry is made.
        if (_newWidth == _sprite.width && _newHeight == _sprite.height)
            return;
        
        //Calculates how much to shift the original image.
        ImageData.CalculateResize(_sprite.width, _sprite.height, _newWidth, _newHeight, (int)_anchor, out ipoint destPt, out irect srcRect);

        ipoint? setOrigin = null;
        // The origin moves with the pasted image. For example, an origin of 10 with destPt.x 5 and
        // srcRect.x 0 becomes 15, clamped to the range 0 to the new width.
        if (_origin && _sprite.origin == eOrigin.Custom)
        {
            //Operate these calculations against the originals - There is a different function for cropping bbox so go with the clamp
            setOrigin = new ipoint(MathHelper.Clamp(_sprite.sequence.xorigin + (destPt.x - srcRect.x), 0, _newWidth),
                MathHelper.Clamp(_sprite.sequence.yorigin + (destPt.y - srcRect.y), 0, _newHeight));
        }
        
        void foreachLayer(GMImageLayer _layerId)
        {
            ResizeBitmapLayer(_sprite, _layerId, 
                _newWidth, _newHeight, 
                destPt, srcRect);
        }
        
        TransformSprite(_newWidth, _newHeight, _sprite, _origin,
            "Resize canvas",
            foreachLayer,
            _preOp,
            _postOp,
            _setOrigin: setOrigin);
    }

    /// <summary>
    /// Crop a sprite on all frames. 
    /// </summary>
    public static void CropCanvas(irect _cropRect,
        GMSprite _sprite, 
        Action? _preOp = null, Action? _postOp = null)
    {
        // Only the size is compared, so a crop rect of the same size at a nonzero offset is
        // ignored.
        if (_cropRect.w == _sprite.width && _cropRect.h == _sprite.height)
            return;

        ipoint? setOrigin = null;
        // The origin and a manual bbox keep their image position by subtracting the crop offset.
        // They are not clamped, so they may become negative or fall outside the new canvas.
        if (_sprite.origin == eOrigin.Custom)
        {
            GMSequence seq = _sprite.sequence;
            int newOriginX = seq.xorigin - _cropRect.x;
            int newOriginY = seq.yorigin - _cropRect.y;
            setOrigin = new ipoint(newOriginX, newOriginY);
        }

        irect? setBbox = null;
        if (_sprite.bboxMode == eBboxMode.Manual)
        {
            setBbox = new irect(
                _sprite.bbox_left - _cropRect.left,
                _sprite.bbox_top - _cropRect.top,
                _sprite.bbox_right - _cropRect.left,
                _sprite.bbox_bottom - _cropRect.top );
        }
        
        void foreachLayer(GMImageLayer _layerId)
        {
            ResizeBitmapLayer(_sprite, _layerId,
                _cropRect.w, _cropRect.h,
                new ipoint(0, 0), 
                _cropRect);
        }
        
        TransformSprite(_cropRect.w, _cropRect.h, _sprite, false, 
            "Crop canvas",
            foreachLayer,
            _preOp,
            _postOp,
            _setOrigin:setOrigin,
            _setBbox:setBbox);
    }
    
    /// <summary>
    /// Scale an entire sprite, including all frames.
    /// Also handles origin position.
    /// </summary>
    public static void ScaleCanvas(int _newWidth, int _newHeight, eImageInterp _interpolation, 
        GMSprite _sprite, bool _origin, 
        Action? _preOp = null, Action? _postOp = null)
    {
        if (_newWidth == _sprite.width && _newHeight == _sprite.height)
            return;

        // The interpolator is created once and shared across every layer and frame.
        IInterpolator interpolator = InterpolatorFactory.GetInterpolator(_interpolation);
        
        void foreachLayer(GMImageLayer _layerId)
        {
            ScaleBitmapLayer(_sprite, _layerId,
                _newWidth, _newHeight,
                interpolator);
        }
        
        TransformSprite(_newWidth, _newHeight, _sprite, _origin, 
            "Scale canvas",
            foreachLayer,
            _preOp,
            _postOp);
    }

    private static void ResizeBitmapLayer(GMSprite _sprite, GMImageLayer _layerId,
        int _width, int _height, ipoint? _offset, irect _srcRect)
    {
        foreach (GMSpriteFrame frame in _sprite.frames)
        {
            GMSpriteBitmap layerImage = (GMSpriteBitmap)frame.adapter<GMSpriteFrameAdapter>().GetLayerImage(_layerId);
            if (layerImage == null)
            {
                Log.WriteLine(eLog.Critical, "Resize sprite layer: layer image is null or deleted.");
                continue;
            }
            // Each frame's pixels are rebuilt from the image file on disk via ImageManager, not
            // from memory.
            uint[]? data = ResizeSpriteBitmap(layerImage, _width, _height, _offset, _srcRect, out bool _);
            layerImage.adapter<GMSpriteBitmapAdapter>().Update(_width, _height, data);
        }
    }

    private static void ScaleBitmapLayer(GMSprite _sprite,
        GMImageLayer _layerId, int _width, int _height, IInterpolator _interpolator)
    {
        foreach (GMSpriteFrame frame in _sprite.frames)
        {
            GMSpriteBitmap layerImage = (GMSpriteBitmap)frame.adapter<GMSpriteFrameAdapter>().GetLayerImage(_layerId);
            if (layerImage == null)
            {
                Log.WriteLine(eLog.Critical, "Scale sprite layer: layer image is null or deleted.");
                continue;
            }
            uint[]? data = ScaleSpriteBitmap(layerImage, _width, _height, _interpolator, out bool _);
            layerImage.adapter<GMSpriteBitmapAdapter>().Update(_width, _height, data);
        }
    }
    
    /// <summary>
    /// Preview resizing a sprite.
    /// </summary>
    public static TextureRef? PreviewResizeCanvas(int _newWidth, int _newHeight, eAnchor _anchor, GMSprite _sprite)
    {
        if (_sprite.frames.Count == 0)
        {
            return null;
        }

        //Calculates how much to shift the original image.
        ImageData.CalculateResize(_sprite.width, _sprite.height, _newWidth, _newHeight, (int)_anchor, out ipoint destPt, out irect srcRect);
        
        GMSpriteImage image = _sprite.frames[0].GetCompositeImage();
        // The preview uses only the composite of the first frame.
        uint[]? data = ResizeSpriteBitmap(image, _newWidth, _newHeight, destPt, srcRect, out bool unload);
        // If loading the image was needed only for this preview, it is unloaded again.
        if (unload)
        {
            ((GMSpriteBitmap)image).adapter<GMSpriteBitmapAdapter>().Unload();
        }
        
        // The preview texture is created at the new size even though the sprite itself is
        // untouched.
        return data != null ? TextureManager.Create(new ImageRef(_newWidth, _newHeight, data, false)) : null;
    }

    /// <summary>
    /// Preview resizing a sprite. Does NOT handle origin position
    /// </summary>
    public static TextureRef? PreviewScaleCanvas(int _newWidth, int _newHeight, eImageInterp _interpolation, GMSprite _sprite)
    {
        if (_sprite.frames.Count == 0)
        {
            return null;
        }
        
        IInterpolator interpolator = InterpolatorFactory.GetInterpolator(_interpolation);

        GMSpriteImage image = _sprite.frames[0].GetCompositeImage();
        uint[]? data = ScaleSpriteBitmap(image, _newWidth, _newHeight, interpolator, out bool unload);
        if (unload)
        {
            ((GMSpriteBitmap)image).adapter<GMSpriteBitmapAdapter>().Unload();
        }

        return data != null ? TextureManager.Create(new ImageRef(_newWidth, _newHeight, data, false)) : null;
    }

    private static uint[]? ResizeSpriteBitmap(GMSpriteImage _image, int _width, int _height, ipoint? _offset, irect _srcRect, out bool _unload)
    {
        //this might get unloaded
        _unload = ((GMSpriteBitmap)_image)?.adapter<GMSpriteBitmapAdapter>().EnsureLoaded(false) ?? false;

        ImageRef frameImage = ImageManager.Load(_image.adapter<GMSpriteImageAdapter>().GetFilePath());
        var bitmap = new Bitmap32(frameImage.width, frameImage.height, frameImage.Raw);

        // Pixels of the output outside the pasted region are left at whatever Bitmap32 fills a new
        // bitmap with.
        var outBitmap = new Bitmap32(_width, _height, null);
        outBitmap.PasteBitmapRegion(bitmap, _srcRect, _offset);

        return outBitmap.Data;
    }

    private static uint[]? ScaleSpriteBitmap(GMSpriteImage _image, int _width, int _height, IInterpolator _interpolator, out bool _unload)
    {
        //this might get unloaded
        _unload = ((GMSpriteBitmap)_image)?.adapter<GMSpriteBitmapAdapter>().EnsureLoaded(false) ?? false;

        ImageRef frameImage = ImageManager.Load(_image.adapter<GMSpriteImageAdapter>().GetFilePath());
        var bitmap = new Bitmap32(frameImage.width, frameImage.height, frameImage.Raw);

        return bitmap.ScaleBitmap(_width, _height, _interpolator).Data;
    }
}
