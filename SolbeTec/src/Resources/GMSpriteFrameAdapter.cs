/*
 * Manages the images of one sprite frame: its per-layer images and its composite image, bitmap or
 * vector depending on the owning sprite's type. Paths for layer pngs, the composite png and
 * associated json, atlas, swf, svg and dat files are built from the project file's directory and
 * the frame's hosted or sprite directory, and the bitmap adapters load pixels from those paths.
 * EnsureLoaded and ForceReload walk the frame's images and then its composite, and Recomposite
 * loads them before TextureHelper blends the layers. UpdateComposite writes new composite pixels,
 * premultiplied when the sprite asks for it. CompositeBitmapLayers and BlendOver blend layer
 * textures together with the image editor's shared static preview.
 */
#region Using Statements
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Core.CoreOS.FileAPI;
using Core.CoreOS.Graphics;

using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.Utils;
#endregion

namespace SolbeTec.Resources
{
    public class GMSpriteFrameAdapter : IDEResourceAdapter
    {
        /// <summary>
        /// Texture file names used by the Atlas case when the atlas lists no existing page or is
        /// missing; each name is combined with the atlas directory.
        /// </summary>
        List<string> spineAtlasTextures = new List<string>();

        #region Event Handlers
        /// <summary>
        /// Only the "imageref" property is handled: a changed image makes the owning sprite refit
        /// its mask through AutoFixMask.
        /// </summary>
        public void compositeChanged(object _sender, string _property) {
            GMSpriteFrame frame = Resource as GMSpriteFrame;
            if (_property == "imageref" ) {
                (frame.Owner as GMSprite).adapter<GMSpriteAdapter>().AutoFixMask();
            }
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Adds an image to this framde based on the layer given, and creates the comp if necessary when _createImage is true.
        /// </summary>
        /// <param name="_layerId">The layer to create the image for.</param>
        /// <param name="_createImage">True: When adding a new layer image, it creates a buffer for the given size of the image. False: The image texture is allocated later by another user.</param>
        public void AddLayerImage(GMImageLayer _layerId, bool _createImage) {
            GMSpriteFrame frame = Resource as GMSpriteFrame;
            // A frame without an owner gets no image, since the size and type both come from the
            // owner.
            if (frame.Owner == null)
                return;
            GMSprite sprite = frame.Owner as GMSprite;
            // frame.images is assigned at the end so that a newly made list is stored; an existing
            // list is assigned back to itself.
            var list = (frame.images ?? new ResourceList<GMSpriteImage>());

            GMSpriteImage image;

            // Every type other than Vector gets a bitmap image; each image records the frame both
            // as parent and as FrameId.
            if ( sprite.type != eGMSpriteType.Vector ) {
                GMSpriteBitmap bitmap = new GMSpriteBitmap();
                image = bitmap;
                image.parent = frame;
                image.LayerId = _layerId;
                image.FrameId = frame;

                // A blank buffer of sprite.width * sprite.height zero pixels (32 by 16 gives 512)
                // goes through Update, which loads the layer's ImageRef from GetLayerPath before
                // writing.
                if ( _createImage ) {
                    bitmap.adapter<GMSpriteBitmapAdapter>().Update(sprite.width, sprite.height, new uint[sprite.width * sprite.height]);
                }
            }
            else {
                GMSpriteVector vector = new GMSpriteVector();
                image = vector;
                image.parent = frame;
                image.LayerId = _layerId;
                image.FrameId = frame;

                if ( _createImage ) {
                    vector.adapter<GMSpriteVectorAdapter>().CreatePreviewTexture(sprite.width, sprite.height);
                }
            }
            list.Add(image);

            frame.images = list;
        }

        /// <summary>
        /// Gets layer image model for the given layer id.
        /// </summary>
        public GMSpriteImage GetLayerImageModel(GMImageLayer _layerId) {
            // Returns the first image whose LayerId equals _layerId, or null when the frame has no
            // list or no image matches.
            ResourceList<GMSpriteImage> images = (Resource as GMSpriteFrame).images;
            if( images is null ) {
                return null;
            }
            return images.FirstOrDefault(_i => _i.LayerId == _layerId);
        }

        /// <summary>
        /// If you 'use sprite alpha' then this routine is called to apply some filtering to the sprite produce a better blending result (or at least smooth the edges)
        /// see the following reference: http://gamedevelopment.tutsplus.com/tutorials/how-to-dramatically-improve-the-realism-of-your-2d-game-effects--gamedev-9540
        /// </summary>
        public void ApplyEdgeFilter() {
            // Works only on a bitmap composite whose ImageRef is held. The filter writes into the
            // array returned by Raw, and no change is thrown.
            GMSpriteFrame frame = Resource as GMSpriteFrame;
            GMSpriteBitmap bitmap = frame.compositeImage as GMSpriteBitmap;
            GMSpriteBitmapAdapter bmpRes = bitmap?.adapter<GMSpriteBitmapAdapter>();
            if (bitmap != null) {
                if (bmpRes?.ImageRef != null) {
                    uint[] data = bmpRes.ImageRef.Raw;
                    EdgeFiltering(data, bmpRes.ImageRef.width, bmpRes.ImageRef.height);
                }
            }
        }

        public string GetLayerDirectory() {
            return RalvoVel.Combine((Resource as GMSpriteFrame).GetHostedFilePath(), "layers");
        }

        /// <summary>
        /// Given a layer id, returns the file path for that layer.
        /// </summary>
        /// <param name="_layerId">The layer to check</param>
        /// <returns>The filepath for the given layer</returns>
        public string GetLayerPath(GMImageLayer _layerId, string _spriteName = null ) {
            // Example: frame "f1", layer "L" and a bitmap sprite give the project directory
            // combined with sprite.GetDirectory and "layers/f1/L.png". A null layer, as for the
            // composite, gives "f1.png" there instead, and an SWF sprite adds "0" before ".png".
            // _spriteName replaces the sprite's name passed to GetDirectory.
            GMSprite sprite = Resource.Owner as GMSprite;
            string name = Resource.name;
            if ( _layerId != null)
                name = RalvoVel.Combine("layers", name, _layerId.name);
            string spriteFname = _spriteName ?? sprite.name;
            return RalvoVel.Combine(RalvoVel.GetDirectoryName(Resource.project.pathToYYP), sprite.GetDirectory(spriteFname), name + (sprite.type == eGMSpriteType.SWF ? "0" : "") + ".png");
        }

        public List<string> GetAssociatedFilePath(eSpriteAssociatedFile _file) {
            GMSprite sprite = Resource.Owner as GMSprite;
            while (sprite != null)
            {
                if (sprite.GetType() == typeof(GMSprite))
                {
                    break;
                }
            }
            // Each case builds a path from the project file's directory and the directory of the
            // frame's hosted file, named after the frame with the case's extension. Atlas may give
            // several paths or none, and any other value gives an empty list.
            var path = new List<string>();
            string dir = RalvoVel.GetDirectoryName(Resource.project.pathToYYP);
            dir = RalvoVel.Combine(dir, RalvoVel.GetDirectoryName(Resource.GetHostedFilePath()));
            switch ( _file ) {
                case eSpriteAssociatedFile.Json:
                    path.Add(RalvoVel.Combine(dir, string.Format("{0}.json", Resource.name)));
                    return path;
                case eSpriteAssociatedFile.SpineAtlas:
                    path.Add(RalvoVel.Combine(dir, string.Format("{0}.atlas", Resource.name)));
                    return path;
                case eSpriteAssociatedFile.SWF:
                    path.Add(RalvoVel.Combine(dir, string.Format("{0}.swf", Resource.name)));
                    return path;
                case eSpriteAssociatedFile.Png:
                    path.Add(RalvoVel.Combine(dir, string.Format("{0}.png", Resource.name)));
                    return path;
                // In the atlas, a non-blank line directly after a blank line is taken as a page
                // name and kept if that file exists beside the atlas; later non-blank lines are
                // skipped until the next blank line. For example, "", "a.png", "size: 64,64", "",
                // "b.png" yields a.png and b.png when both exist.
                case eSpriteAssociatedFile.Atlas: {
                        var atlasdir = dir;
                        var atlaspath = RalvoVel.Combine(atlasdir, string.Format("{0}.atlas", Resource.name));
                        if (FileSystem.FileExists(atlaspath, null, null).wait() == FileError.OK) {
                            // The read is waited on, so path is complete before the fallback
                            // check. A read error is logged as critical with the macro-expanded
                            // atlas path.
                            FileSystem.GetStream(atlaspath, (data, user) => {
                                var swr = data as StreamReader;
                                string l;
                                bool empty_before = false;
                                while ((l = swr.ReadLine()) != null) {
                                    if (string.IsNullOrWhiteSpace(l)) {
                                        empty_before = true;
                                    }
                                    else if (empty_before) {
                                        var part = RalvoVel.Combine(atlasdir, l);
                                        if (FileSystem.FileExists(part, null, null).wait() == FileError.OK) {
                                            path.Add(part);
                                        }
                                        empty_before = false;
                                    }
                                }
                            },
                            (_res, _msg, _ud) => {
                                Log.WriteLine(eLog.Critical, $"Spine atlas '{MacroExpansion.Expand(atlaspath)}' error: {_msg}");
                            }, -999, null).wait();

                            // The fallback names are used only when the atlas gave no existing
                            // page, and they are added without checking that the files exist.
                            if (path.Count == 0 && spineAtlasTextures != null && spineAtlasTextures.Count > 0) {
                                for (var i = 0; i < spineAtlasTextures.Count; i++) {
                                    path.Add(RalvoVel.Combine(atlasdir, spineAtlasTextures[i]));
                                }
                            }
                        }
                        else if (spineAtlasTextures != null && spineAtlasTextures.Count > 0) {
                            for (var i = 0; i < spineAtlasTextures.Count; i++) {
                                path.Add(RalvoVel.Combine(atlasdir, spineAtlasTextures[i]));
                            }
                        }
                    }
                    return path;
                case eSpriteAssociatedFile.Renderer: {
                        path.Add(RalvoVel.Combine(dir, string.Format("{0}.svg", Resource.name)));
                        return path;
                    }
                case eSpriteAssociatedFile.RendererData: {
                        path.Add(RalvoVel.Combine(dir, string.Format("{0}.dat", Resource.name)));
                        return path;
                    }
                default: 
                    return new List<string>();
            }
        }
        /// <summary>
        /// The directory comes from the frame's hosted file and the name from the composite's
        /// FrameId, which CreateCompositeImage sets to this frame. Returns "" when the resource is
        /// not a frame.
        /// </summary>
        public string GetCompositePath() {

            GMSprite sprite = Resource.Owner as GMSprite;
            GMSpriteFrame frame = Resource as GMSpriteFrame;
            if ( frame != null ) {
                string pfull = RalvoVel.GetDirectoryName(frame.project.pathToYYP);
                string path = RalvoVel.GetDirectoryName(frame.GetHostedFilePath());
                return RalvoVel.Combine(pfull, path, frame.compositeImage.FrameId.name + (sprite.type == eGMSpriteType.SWF ? "0" : "") + ".png");
            }
            return "";
        }

        /// <summary>
        /// Gets the layer image for the given model.
        /// </summary>
        /// <param name="_layerId">The layer to search for, it ignores the composite layer.</param>
        /// <returns>The image for the given layer.</returns>
        public GMSpriteImage GetLayerImage(GMImageLayer _layerId) {
            return GetLayerImageModel(_layerId);
        }

        /// <summary>
        /// Gets the frame composite image object.
        /// </summary>
        /// <returns>The composite image of the frame.</returns>
        public GMSpriteImage GetCompositeImage() {
            return (Resource as GMSpriteFrame).compositeImage;
        }

        /// <summary>
        /// With particular sprite formats, it's better to work with pre-multiplied alpha space. This will convert to that.
        /// </summary>
        /// <param name="_data">Color data to transform.</param>
        public void PremultiplyAlpha(uint[] _data) {
            // Works in place on _data, reading each uint as an SprPix. Alpha stays as it is, and
            // each colour is multiplied by alpha/255 and truncated: r 200 with a 128 becomes 100
            // (200 * 0.502 = 100.4). Running it twice on the same data scales the colours twice.
            unsafe {
                fixed (uint* arr = _data) {
                    uint* pu32 = arr;
                    for (int i = 0; i < _data.Length; ++i) {
                        SprPix* pix = (SprPix*)pu32;
                        float a = pix->a / 255.0f;
                        pix->r = (byte)(pix->r * a);
                        pix->g = (byte)(pix->g * a);
                        pix->b = (byte)(pix->b * a);
                        ++pu32;
                    }
                }
            }
        }

        /// <summary>
        /// If you 'use sprite alpha' then this routine is called to apply some filtering to the sprite produce a better blending result (or at least smooth the edges)
        /// see the following reference: http://gamedevelopment.tutsplus.com/tutorials/how-to-dramatically-improve-the-realism-of-your-2d-game-effects--gamedev-9540
        /// </summary>
        public unsafe void EdgeFiltering(uint[] _data, int _width, int _height) {
            // The table holds eight (dx, dy) pairs, the eight neighbours of a pixel: (-1,-1),
            // (0,-1), (1,-1), (-1,0), (1,0), (-1,1), (0,1), (1,1).
            int[] kernal = { -1, -1, 0, -1, 1, -1, -1, 0, 1, 0, -1, 1, 0, 1, 1, 1 };
            int kernalWidth = _width;
            int kernalHeight = _height;

            fixed (uint* arr = _data) {
                uint* cp = arr;
                // Each pixel with alpha 0 takes the average colour of its neighbours whose alpha
                // is above 0, and keeps alpha 0. Because filtered pixels stay at alpha 0, they are
                // never counted as neighbours, so the scan order does not change the result.
                for (int i = 0; i < _data.Length; ++i) {
                    var cpp = (SprPix*)cp;
                    if (cpp->a == 0) {
                        uint r = 0, g = 0, b = 0, count = 0;

                        for (int j = 0; j <= 7; ++j) {
                            int idx = j * 2;
                            // Column and row come from the flat index: with width 4, i = 5 is x 1,
                            // y 1. Neighbours outside the image are skipped.
                            int x = i % kernalWidth + kernal[idx];
                            if (x < 0 || x >= kernalWidth)
                                continue;

                            int y = i / kernalWidth + kernal[idx + 1];
                            if (y < 0 || y >= kernalHeight)
                                continue;

                            SprPix* l = (SprPix*)(arr + (y * kernalWidth + x));
                            if (l->a > 0) {
                                r += l->r;
                                g += l->g;
                                b += l->b;
                                ++count;
                            }
                        }

                        // The average truncates: red neighbours 100 and 201 give 150. A pixel with
                        // no opaque neighbour is left untouched.
                        if (count > 0) {
                            cpp->r = (byte)(r / count);
                            cpp->g = (byte)(g / count);
                            cpp->b = (byte)(b / count);
                        }
                    }
                    ++cp;
                }
            }
        }

        /// <summary>
        /// Premultiplying changes the caller's _data before it is written, and a vector composite
        /// receives nothing.
        /// </summary>
        public void UpdateComposite(int _width, int _height, uint[] _data) {
            if ((Resource.Owner as GMSprite).preMultiplyAlpha)
                PremultiplyAlpha(_data);
            GMSpriteBitmap bitmap = (Resource as GMSpriteFrame).compositeImage as GMSpriteBitmap;
            if (bitmap != null) {
                bitmap.adapter<GMSpriteBitmapAdapter>().Update(_width, _height, _data);
            }
        }

        /// <summary>
        /// Same order for a region: the caller's _data is premultiplied in place before
        /// UpdateRegion, which does nothing when the composite holds no image.
        /// </summary>
        public void UpdateCompositeRegion(uint[] _data, irect _region, int _dataWidth) {
            if ((Resource.Owner as GMSprite).preMultiplyAlpha)
                PremultiplyAlpha(_data);
            GMSpriteBitmap bitmap = (Resource as GMSpriteFrame).compositeImage as GMSpriteBitmap;
            if (bitmap != null) {
                bitmap.adapter<GMSpriteBitmapAdapter>().UpdateRegion(_data, _region, _dataWidth);
            }
        }

        public void Recomposite(
            irect _dirtyRect = null
        ) {
            GMSprite sprite = Resource.Owner as GMSprite;
            // Loading first means every bitmap layer and the composite hold an ImageRef before
            // TextureHelper composites the flattened layer list. _dirtyRect is passed through, and
            // null means the whole frame.
            EnsureLoaded();
            TextureHelper.CompositeSprite(sprite, Resource as GMSpriteFrame, sprite.adapter<GMSpriteAdapter>().GetFlatLayerList(), _dirtyRect);
        }
            /// <summary>
            /// Forces reload on the image.
            /// </summary>
            public void ForceReload() {
            // Only Bitmap sprites are reloaded. Each image's ForceReload acts only if that image
            // holds an ImageRef, so unloaded layers stay unloaded.
            GMSpriteFrame frame = Resource as GMSpriteFrame;
            GMSprite sprite = Resource.Owner as GMSprite;
            foreach ( GMSpriteImage image in frame.images ) {
                if ( sprite.type == eGMSpriteType.Bitmap ) {
                    image.adapter<GMSpriteBitmapAdapter>()?.ForceReload();
                }
            }
            if ( sprite.type == eGMSpriteType.Bitmap ) {
                frame.compositeImage.adapter<GMSpriteBitmapAdapter>()?.ForceReload();
            }
        }

        /// <summary>
        /// Ensures that the resource frame is loaded, only loads if needed.
        /// </summary>
        public void EnsureLoaded() {
            // frame.images and compositeImage must be non-null here. Layers are loaded first, then
            // the composite, and other sprite types are left alone.
            GMSpriteFrame frame = Resource as GMSpriteFrame;
            GMSprite sprite = Resource.Owner as GMSprite;
            foreach ( GMSpriteImage image in frame.images ) {
                if ( sprite.type == eGMSpriteType.Bitmap ) {
                    image.adapter<GMSpriteBitmapAdapter>()?.EnsureLoaded();
                }
            }
            if ( sprite.type == eGMSpriteType.Bitmap ) {
                frame.compositeImage.adapter<GMSpriteBitmapAdapter>()?.EnsureLoaded();
            }
        }

        /// <summary>
        /// Replaces any existing composite. A null LayerId makes GetLayerPath return the
        /// frame-level "&lt;frame&gt;.png" path for it.
        /// </summary>
        public void CreateCompositeImage(eGMSpriteType _type) {
            GMSpriteFrame frame = Resource as GMSpriteFrame;
            if ( _type == eGMSpriteType.Vector ) {
                frame.compositeImage = new GMSpriteVector();
            }
            else {
                frame.compositeImage = new GMSpriteBitmap();
            }
            frame.compositeImage.parent = frame;
            frame.compositeImage.FrameId = frame;
            frame.compositeImage.LayerId = null;
        }

        /// <summary>
        /// Only for vector sprites that have an owner. The cached renderer data at the .dat path is
        /// tried first at swfPrecision. If that fails, the .svg bytes are read and passed to Create
        /// along with the .dat path. Nothing is loaded when the .svg is missing.
        /// </summary>
        public void CreateVectorCompositeImage() {
            GMSpriteFrame frame = Resource as GMSpriteFrame;
            GMSprite sprite = Resource.Owner as GMSprite;
            if ( sprite == null ) {
                return;
            }
            if ( sprite.type != eGMSpriteType.Vector ) {
                return;
            }

            CreateCompositeImage(eGMSpriteType.Vector);

            string spath = GetAssociatedFilePath(eSpriteAssociatedFile.Renderer)[0];
            string cpath = GetAssociatedFilePath(eSpriteAssociatedFile.RendererData)[0];
            if (FileSystem.FileExists(spath, null, null).wait() == FileError.OK && frame.compositeImage != null && frame.compositeImage is GMSpriteVector) {
                if (!frame.compositeImage.adapter<GMSpriteVectorAdapter>().LoadFromCache(cpath, sprite.swfPrecision)) {
                    byte[] source = File.ReadAllBytes(spath);
                    frame.compositeImage.adapter<GMSpriteVectorAdapter>().Create(source, sprite.swfPrecision, cpath, true);
                }
            }
        }
        #endregion

        #region Constructor
        public GMSpriteFrameAdapter(ResourceBase _res) : base(_res) {
        }
        #endregion
        #region Image editor
        /// <summary>
        /// The image editor's live preview: while PreviewTexture is set, CompositeBitmapLayers shows
        /// it blended over the layer PreviewLayerId (at PreviewOffset, or from the top left corner).
        /// Apply tells whether the last preview was kept or dropped.
        /// </summary>
        public static class ImageEditorSpecifics
        {
            /// <summary>
            /// These fields are static, so one preview is shared by every frame adapter and read on
            /// each CompositeBitmapLayers call. Apply is not read here.
            /// </summary>
            public static TextureRef PreviewTexture;
            public static GMImageLayer PreviewLayerId;
            public static bool Apply;
            public static ipoint PreviewOffset;
        }

        /// <summary>
        /// Composites _textures (one for each of _layers, the first on top) into _target, each with
        /// its layer's visibility (a layer in a hidden folder is hidden), opacity and blend mode,
        /// the image editor's preview blended over its layer.
        /// </summary>
        public static void CompositeBitmapLayers(TextureRef _target, IList<GMImageLayer> _layers, IList<TextureRef> _textures)
        {
            int w = _target.width, h = _target.height;
            List<(uint[], float, eLayerBlendType)> sources = new List<(uint[], float, eLayerBlendType)>();
            // Walks from the last layer to the first, so sources are ordered bottom layer first
            // for BlendLayers.
            for (int idx = _layers.Count - 1; idx >= 0; idx--)
            {
                GMImageLayer layer = _layers[idx];
                bool visible = layer.visible;
                // A layer is visible only if it and each enclosing GMImageLayer folder are
                // visible; the walk stops at the first parent that is not a layer.
                for (ResourceBase p = layer.parent; visible && p is GMImageLayer folder; p = p.parent) visible = folder.visible;
                // A hidden layer or a missing texture still adds an entry with null pixels.
                uint[] src = visible ? _textures[idx]?.GetActualTexture().GetPixelsToArray() : null;
                TextureRef preview = ImageEditorSpecifics.PreviewTexture;
                // The preview is blended into a clone of the layer's pixels, at PreviewOffset or
                // at (0, 0) when that is unset.
                if (src != null && preview != null && layer == ImageEditorSpecifics.PreviewLayerId)
                    src = BlendOver((uint[])src.Clone(), w, h, preview.GetActualTexture().GetPixelsToArray(), preview.width, preview.height, ImageEditorSpecifics.PreviewOffset ?? new ipoint(0, 0));
                // Opacity in 0 to 100 becomes 0 to 1, so 75 gives 0.75.
                sources.Add((src, layer.opacity / 100f, layer.blendMode));
            }
            // The blended result replaces the whole target, from 0,0 to w,h.
            _target.GetActualTexture().UpdateRegion(new irect(0, 0, w, h), TextureHelper.BlendLayers(w, h, sources));
        }

        // Blends the _sw by _sh pixels _src over _dest (_w by _h) at _at; returns _dest.
        private static uint[] BlendOver(uint[] _dest, int _w, int _h, uint[] _src, int _sw, int _sh, ipoint _at)
        {
            // The loop bounds clip the source to _dest. An offset of (-2, 0) starts at source
            // column 2, written at dest column 0, and rows or columns past _w or _h are not
            // visited.
            for (int y = System.Math.Max(0, -_at.y); y < _sh && y + _at.y < _h; y++)
                for (int x = System.Math.Max(0, -_at.x); x < _sw && x + _at.x < _w; x++)
                {
                    uint s = _src[x + y * _sw];
                    int i = x + _at.x + (y + _at.y) * _w;
                    // This is source-over with straight alpha: oa = sa + da(1 - sa). Pixels with
                    // source alpha 0 leave _dest as it is, so oa is at least sa and above 0
                    // wherever it is divided by.
                    float sa = (s >> 24) / 255f, da = (_dest[i] >> 24) / 255f, oa = sa + da * (1 - sa);
                    if (sa <= 0) continue;
                    uint result = (uint)(oa * 255f + 0.5f) << 24;
                    // The three low bytes are blended alike, with alpha in the top byte. Red 255
                    // at alpha 128 over opaque red 0 gives oa 1 and red 0.502 * 255 + 0.5, stored
                    // as 128.
                    for (int c = 0; c < 24; c += 8)
                    {
                        float sc = ((s >> c) & 0xFF) / 255f, dc = ((_dest[i] >> c) & 0xFF) / 255f;
                        result |= (uint)((sc * sa + dc * da * (1 - sa)) / oa * 255f + 0.5f) << c;
                    }
                    _dest[i] = result;
                }
            return _dest;
        }
        #endregion
    }
}
