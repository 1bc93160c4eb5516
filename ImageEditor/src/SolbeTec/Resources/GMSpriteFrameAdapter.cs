/*
 * Composites a sprite frame's bitmap layers into its composite image on the GPU and writes the
 * result back through the composite's bitmap adapter. Recomposite loads all images, then
 * CompositeSprite passes bitmap sprites to CompositeBitmapSprite. That method copies a single
 * opaque layer directly, renders into a cached render target sized to the dirty region, or tiles
 * large regions into parts of at most 2048 pixels per side. CompositeBitmapLayers draws visible
 * layers from last to first, alternating between two render targets so each blended draw reads the
 * previous result. The static ImageEditorSpecifics and cached render targets are shared by every
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Graphics;
using Utils;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Utils;

namespace SolbeTec.Resources
{
    public class GMSpriteFrameAdapter : IDEResourceAdapter
    {
        /// <summary>
        /// Editor preview state: PreviewTexture is drawn immediately after PreviewLayerId, with
        /// that layer's blend mode and opacity, shifted by PreviewOffset when one is set.
        /// </summary>
        public class ImageEditorSpecs
        {
            public TextureRef PreviewTexture;

            public GMImageLayer PreviewLayerId;

            public bool Apply;

            public ipoint PreviewOffset;
        }

        /// <summary>
        /// One shared instance, read by every call to CompositeBitmapLayers and
        /// CompositeBitmapSprite.
        /// </summary>
        public static readonly ImageEditorSpecs ImageEditorSpecifics = new ImageEditorSpecs();

        /// <summary>
        /// Slot 0 holds the composite output used by CompositeBitmapSprite and slot 1 the alternate
        /// target used by CompositeBitmapLayers; both are recreated when the requested size
        /// changes.
        /// </summary>
        private static TextureRef[] m_compositeRTs = new TextureRef[2];

        /// <summary>
        /// Filters the composite's raw pixel array in place when its image is held; no change
        /// notification is raised.
        /// </summary>
        public void ApplyEdgeFilter()
        {
            GMSpriteBitmap compositeImage = (Resource as GMSpriteFrame).compositeImage as GMSpriteBitmap;
            GMSpriteBitmapAdapter imageAdapter = (compositeImage as ResourceBase)?.adapter<GMSpriteBitmapAdapter>();
            if (compositeImage is not null)
            {
                if (imageAdapter?.ImageRef is not null)
                {
                    uint[] data = imageAdapter.ImageRef.Raw;
                    EdgeFiltering(data, imageAdapter.ImageRef.width, imageAdapter.ImageRef.height);
                }
            }
        }

        /// <summary>
        /// Scales each colour channel by alpha/255 and truncates, leaving alpha unchanged: r=200
        /// with a=128 gives 200×0.502=100.4, stored as 100. The array is changed in place.
        /// </summary>
        unsafe public void PremultiplyAlpha(uint[] _data)
        {
            fixed (uint* _ptr = _data)
            {
                uint* ptr = _ptr;
                for (int i = 0; i < _data.Length; ptr++, i++)
                {
                    SprPix* pix = (SprPix*)ptr;
                    float alpha = pix->a / 255F;
                    pix->r = (byte)(pix->r * alpha);
                    pix->g = (byte)(pix->g * alpha);
                    pix->b = (byte)(pix->b * alpha);
                }
            }
        }

        /// <summary>
        /// Gives each fully transparent pixel the average RGB of its up to eight neighbours with
        /// nonzero alpha, keeping its alpha at 0. Only transparent pixels are written and only
        /// non-transparent ones are read, so scan order does not affect the result: a transparent
        /// pixel beside pure red and pure blue becomes (127,0,127).
        /// </summary>
        unsafe public void EdgeFiltering(uint[] _data, int _width, int _height)
        {
            // Eight (dx, dy) pairs, read two entries at a time via j << 1.
            int[] OFFSETS =
            [
                -1, -1, 0, -1, 1, -1, -1, 0, 1, 0, -1, 1, 0, 1, 1, 1
            ];
            int width = _width;
            int height = _height;
            fixed (uint* _ptr = _data)
            {
                uint* ptr = _ptr;
                for (int i = 0; i < _data.Length; ptr++, i++)
                {
                    SprPix* pix = (SprPix*)ptr;
                    if (pix->a == 0)
                    {
                        uint r = 0, g = 0, b = 0;
                        int count = 0;
                        for (int j = 0; j <= 7; j++)
                        {
                            int idx = j << 1;
                            // The pixel's column and row come from its linear index; neighbours
                            // outside the image are skipped.
                            int x = (i % width) + OFFSETS[idx];
                            if ((x < 0) || (x >= width)) continue;
                            int y = (i / width) + OFFSETS[idx + 1];
                            if ((y < 0) || (y >= height)) continue;
                            SprPix* filter = (SprPix*)(_ptr + ((y * width) + x));
                            if (filter->a > 0)
                            {
                                r += filter->r;
                                g += filter->g;
                                b += filter->b;
                                count++;
                            }
                        }
                        if (count > 0)
                        {
                            pix->r = (byte)(r / count);
                            pix->g = (byte)(g / count);
                            pix->b = (byte)(b / count);
                        }
                    }
                }
            }
        }

        private static void SetBlendMode(eLayerBlendType _layerBlend)
        {
            // Pending vertices are flushed first so draws already queued keep the previous shader;
            // a blend type not listed leaves the shader unchanged.
            VertexManager.Flush();
            switch (_layerBlend)
            {
                case eLayerBlendType.Standard:
                    ShaderManager.SetGlobalBlendShader(TextureHelper.StandardBlendShader);
                    break;
                case eLayerBlendType.Add:
                    ShaderManager.SetGlobalBlendShader(TextureHelper.AdditiveBlendShader);
                    break;
                case eLayerBlendType.Subtract:
                    ShaderManager.SetGlobalBlendShader(TextureHelper.SubtractBlendShader);
                    break;
                case eLayerBlendType.Multiply:
                    ShaderManager.SetGlobalBlendShader(TextureHelper.MultiplyBlendShader);
                    break;
            }
        }

        /// <summary>
        /// The premultiply changes the caller's array in place before it is handed to the composite
        /// bitmap's Update, which loads the image if needed.
        /// </summary>
        public void UpdateComposite(int _width, int _height, uint[] _data)
        {
            if ((Resource.Owner as GMSprite).preMultiplyAlpha) PremultiplyAlpha(_data);
            GMSpriteBitmap compositeImage = (Resource as GMSpriteFrame).compositeImage as GMSpriteBitmap;
            if (compositeImage is not null)
            {
                (compositeImage as ResourceBase).adapter<GMSpriteBitmapAdapter>()
                    .Update(_width, _height, _data);
            }
        }

        public void UpdateCompositeRegion(uint[] _data, irect _region, int _dataWidth)
        {
            if ((Resource.Owner as GMSprite).preMultiplyAlpha) PremultiplyAlpha(_data);
            GMSpriteBitmap compositeImage = (Resource as GMSpriteFrame).compositeImage as GMSpriteBitmap;
            if (compositeImage is not null)
            {
                (compositeImage as ResourceBase).adapter<GMSpriteBitmapAdapter>()
                    .UpdateRegion(_data, _region, _dataWidth);
            }
        }

        /// <summary>
        /// Replaces the current target with _last and swaps the references, so _current becomes the
        /// new target and _last holds the result just drawn, which the next draw samples.
        /// </summary>
        private static void SwapRTs(ref TextureRef _current, ref TextureRef _last)
        {
            Scene.PopRenderTarget();
            Scene.PushRenderTarget(_last);
            TextureRef temp = _last;
            _last = _current;
            _current = temp;
        }

        /// <summary>
        /// drawRegion is the source area in each layer texture, and renderTargetRect is re-based to
        /// the origin at the same size, so output lands in the target's top-left corner.
        /// </summary>
        public static void CompositeBitmapLayers(TextureRef _renderTarget,
            IList<GMImageLayer> _layers, IList<TextureRef> _textures,
            irect _region = null)
        {
            rect renderTargetRect = new rect(0, 0, _renderTarget.width, _renderTarget.height);
            rect drawRegion = _region == null ? renderTargetRect : new rect(_region);
            renderTargetRect = new rect(0, 0, drawRegion.w, drawRegion.h);
            // Sampler states are set here and set to fixed values at the end, not to the ones in
            // place before the call.
            States.Set(eRenderState.SamplerAddressU, 1);
            States.Set(eRenderState.SamplerAddressV, 1);
            States.Set(eRenderState.SamplerMinFilter, 0);
            States.Set(eRenderState.SamplerMagFilter, 0);
            TextureRef renderTargetCompositeTemp = GetCompositeRT(1, _renderTarget.width, _renderTarget.height);
            List<GMImageLayer> visibleLayers =
                new List<GMImageLayer>(_layers.Where(_layer => _layer.adapter<GMImageLayerAdapter>().hierarchyVisible));
            // rtIndex equals the swaps the loop will make: one per visible layer after the first,
            // plus one for a visible preview layer. The starting target is chosen by parity so the
            // final draw lands in _renderTarget: three visible layers give 2, so drawing starts on
            // _renderTarget, goes to the temp target, then returns.
            int rtIndex = Math.Max(visibleLayers.Count - 1, 0);
            if (ImageEditorSpecifics.PreviewTexture != null)
            {
                if (visibleLayers.FindIndex(_layer => _layer == ImageEditorSpecifics.PreviewLayerId) != -1) rtIndex++;
            }

            TextureRef rt0 = ((rtIndex & 1) == 0) ? _renderTarget : renderTargetCompositeTemp;
            TextureRef rt1 = ((rtIndex & 1) == 0) ? renderTargetCompositeTemp : _renderTarget;
            Scene.PushRenderTarget(rt0, true);
            // Starting at -1 makes the first blended draw always set a shader.
            eLayerBlendType layerBlendType = (eLayerBlendType)(-1);
            int numDrawn = 0;
            for (int idx = _layers.Count - 1; idx >= 0; idx--)
            {
                GMImageLayer layer = _layers[idx];
                if (layer.adapter<GMImageLayerAdapter>().hierarchyVisible == false)
                    continue;
                TextureRef layerTexture = _textures[idx];
                float opacity = (layer.opacity / 100f);
                Colour colour = new Colour(1, 1, 1, opacity);
                // The first visible layer is drawn straight with its opacity; its blend mode is
                // not applied.
                if (numDrawn == 0)
                {
                    Scene.DrawTexturedQuadRegion(layerTexture, renderTargetRect, drawRegion, colour);
                }
                else
                {
                    SwapRTs(ref rt0, ref rt1);
                    if (layerBlendType != layer.blendMode)
                    {
                        SetBlendMode(layer.blendMode);
                        layerBlendType = layer.blendMode;
                    }

                    // The previous result, rt1, is passed alongside the layer texture for the
                    // blend shader.
                    Scene.DrawTexturedQuadRegion2(layerTexture, rt1, drawRegion, renderTargetRect,
                        renderTargetRect, colour);
                }

                if ((ImageEditorSpecifics.PreviewTexture != null) && (layer == ImageEditorSpecifics.PreviewLayerId))
                {
                    SwapRTs(ref rt0, ref rt1);
                    if (layerBlendType != layer.blendMode)
                    {
                        SetBlendMode(layer.blendMode);
                        layerBlendType = layer.blendMode;
                    }

                    var previewOffset = ImageEditorSpecifics.PreviewOffset;
                    var previewOffsetRect = drawRegion;
                    if (previewOffset is not null)
                    {
                        previewOffsetRect = new rect(drawRegion);
                        // The source rect moves by one less than the offset: an offset of (5,3)
                        // shifts x by -4 and y by -2; wrap mode makes the shifted sampling repeat
                        // the texture.
                        previewOffsetRect.x -= previewOffset.x - 1;
                        previewOffsetRect.y -= previewOffset.y - 1;
                        ImageEditorSpecifics.PreviewTexture.GetActualTexture().Mode = RendererTextureMode.Wrap
                            ;
                    }

                    Scene.DrawTexturedQuadRegion2(ImageEditorSpecifics.PreviewTexture, rt1, previewOffsetRect,
                        renderTargetRect, renderTargetRect, colour);
                }

                numDrawn++;
            }

            // Pending draws are flushed before standard shaders are restored, so they keep the
            // blend shader.
            Scene.PopRenderTarget();
            VertexManager.Flush();
            ShaderManager.RestoreStandardShaders();
            States.Set(eRenderState.SamplerAddressU, 4);
            States.Set(eRenderState.SamplerAddressV, 4);
            States.Set(eRenderState.SamplerMinFilter, 5);
            States.Set(eRenderState.SamplerMagFilter, 5);
        }

        /// <summary>
        /// Vector sprites are not composited here.
        /// </summary>
        public static void CompositeSprite(GMSprite _sprite, GMSpriteFrame _frame, IList<GMImageLayer> _layers,
            irect _dirtyRect)
        {
            if (_sprite.type != eGMSpriteType.Vector)
                CompositeBitmapSprite(_sprite, _frame, _layers, _dirtyRect);
        }

        /// <summary>
        /// A cached target of the right size is reused; otherwise it is disposed and replaced, so
        /// alternating between sprites of different sizes recreates it.
        /// </summary>
        private static TextureRef GetCompositeRT(int index, int rtW, int rtH)
        {
            var compositeRT = m_compositeRTs[index];
            if (compositeRT is not null)
            {
                if (compositeRT.width != rtW || compositeRT.height != rtH)
                {
                    compositeRT.Dispose();
                    compositeRT = null;
                }
            }

            if (compositeRT is null)
            {
                compositeRT = TextureManager.CreateRenderTarget(new ImageRef(rtW, rtH), RendererTextureFlags.Filter);
            }

            m_compositeRTs[index] = compositeRT;
            return compositeRT;
        }

        private static void CompositeBitmapSprite(GMSprite _sprite, GMSpriteFrame _frame, IList<GMImageLayer> _layers,
            irect _dirtyRect)
        {
            const int BUF_MAX = 2048;
            int width = _sprite.width;
            int height = _sprite.height;
            ImageRef compositeRef = ((ResourceBase)_frame.GetCompositeImage()).adapter<GMSpriteBitmapAdapter>()
                .ImageRef;
            // Without a held composite image a partial update has nothing to patch, so a full
            // composite is done.
            if (compositeRef is null) _dirtyRect = null;

            // Fast path: one layer at exactly 100 opacity with no dirty rect and no preview is
            // copied straight from its pixels, or zeros when hidden, without GPU work or blend
            // mode. Null or empty pixel data writes nothing.
            if ((_dirtyRect is null) && (_layers.Count == 1) && ImageEditorSpecifics.PreviewTexture is null)
            {
                var layer = _layers[0];
                if (layer.opacity == 100f)
                {
                    bool visible = layer.adapter<GMImageLayerAdapter>().hierarchyVisible;
                    uint[] layerData = visible
                        ? ((ResourceBase)_frame.GetLayerImage(layer))?.adapter<GMSpriteBitmapAdapter>()?.GetPixels()
                        : new uint[width * height];
                    if (layerData is not null && layerData.Any())
                        ((ResourceBase)_frame).adapter<GMSpriteFrameAdapter>()
                            .UpdateComposite(width, height, layerData);
                    return;
                }
            }

            // A dirty rect covering more than half the sprite is dropped for a full composite: a
            // 50×50 rect on a 64×64 sprite covers 2500 of 4096 pixels, above 2048.
            if (_dirtyRect is not null && (_dirtyRect.w <= BUF_MAX) && (_dirtyRect.h <= BUF_MAX))
            {
                int size = width * height;
                if ((_dirtyRect.w * _dirtyRect.h) > (size * 0.5f)) _dirtyRect = null;
            }

            int spritePartW = _dirtyRect is not null ? _dirtyRect.w : width;
            int spritePartH = _dirtyRect is not null ? _dirtyRect.h : height;
            if (spritePartW == 0 || spritePartH == 0) return;

            // Textures are gathered in layer order because CompositeBitmapLayers pairs them by
            // index; a layer with no image gives a null entry.
            var realLayerTextures = _layers.Select(_l =>
                ((ResourceBase)_frame.GetLayerImage(_l))?.adapter<GMSpriteBitmapAdapter>().GetTexture()).ToList();

            if ((spritePartW <= BUF_MAX) && (spritePartH <= BUF_MAX))
            {
                // The render target is at least 32×32; a 10×20 sprite renders into 32×32.
                int rtW = Math.Max(spritePartW, 32);
                int rtH = Math.Max(spritePartH, 32);
                var compositeTemp = GetCompositeRT(0, rtW, rtH);
                CompositeBitmapLayers(compositeTemp, _layers, realLayerTextures, _dirtyRect);
                var pixels = compositeTemp.GetActualTexture().GetPixelsToArray();
                // The target's width is passed as the row stride because read-back rows are rtW
                // pixels long.
                if (_dirtyRect is not null)
                {
                    ((ResourceBase)_frame).adapter<GMSpriteFrameAdapter>()
                        .UpdateCompositeRegion(pixels, _dirtyRect, compositeTemp.width);
                }
                else
                {
                    if ((spritePartW != rtW) || (spritePartH != rtH))
                    {
                        var newPixels = new uint[spritePartW * spritePartH];
                        for (int i = 0; i < spritePartH; i++)
                        {
                            // Rows are cropped from the padded stride with byte offsets: for 10×20
                            // in 32×32, each of 20 rows copies 40 bytes from offset i×128.
                            Buffer.BlockCopy(pixels, i * rtW * 4, newPixels, i * spritePartW * 4, spritePartW * 4);
                        }

                        pixels = newPixels;
                    }

                    ((ResourceBase)_frame).adapter<GMSpriteFrameAdapter>()
                        .UpdateComposite(spritePartW, spritePartH, pixels);
                }
            }
            else
            {
                // The tiled path handles regions wider or taller than BUF_MAX; with no dirty rect
                // the whole sprite becomes the region.
                if (_dirtyRect == null)
                    _dirtyRect = new irect(0, 0, spritePartW, spritePartH);
                // The composite is first reset to zeroed full-size data when missing or sized
                // differently, so region updates have a correctly sized image to write into.
                if ((compositeRef is null) || (compositeRef.width != width) || (compositeRef.height != height))
                {
                    uint[] data = new uint[width * height];
                    ((ResourceBase)_frame).adapter<GMSpriteFrameAdapter>()
                        .UpdateComposite(width, height, data);
                }

                // A 5000-wide region gives 3 parts of width 1667, which together overshoot by one
                // pixel.
                var numParts = (int)Math.Ceiling(_dirtyRect.w / (float)BUF_MAX);
                var numYParts = (int)Math.Ceiling(_dirtyRect.h / (float)BUF_MAX);
                var partWidth = (int)Math.Ceiling(_dirtyRect.w / (float)numParts);
                int partHeight = (int)Math.Ceiling(_dirtyRect.h / (float)numYParts);
                // This target is created per call and disposed after the loop, not cached.
                var tempTexture = TextureManager.CreateRenderTarget(new ImageRef(partWidth, partHeight),
                    0);
                for (int y = 0; y < numYParts; y++)
                {
                    for (int x = 0; x < numParts; x++)
                    {
                        int sx = (x * partWidth) + _dirtyRect.x;
                        int sy = (y * partHeight) + _dirtyRect.y;
                        // The last tile is pulled back to end at the region's edge and overlaps
                        // the previous one: for x=0 and width 5000, the third tile starts at 3333
                        // instead of 3334.
                        int px = Math.Min(sx, _dirtyRect.right - partWidth);
                        int py = Math.Min(sy, _dirtyRect.bottom - partHeight);
                        irect partialRegion = new irect(px, py, partWidth, partHeight, true);
                        CompositeBitmapLayers(tempTexture, _layers, realLayerTextures, partialRegion);
                        uint[] pixels = tempTexture.GetActualTexture().GetPixelsToArray();
                        ((ResourceBase)_frame).adapter<GMSpriteFrameAdapter>()
                            .UpdateCompositeRegion(pixels, partialRegion, 0);
                    }
                }

                tempTexture.Dispose();
            }
        }

        /// <summary>
        /// Images are loaded before compositing so the layer textures and composite reference
        /// exist.
        /// </summary>
        public void Recomposite(irect _dirtyRect)
        {
            GMSprite sprite = Resource.Owner as GMSprite;
            EnsureLoaded();
            CompositeSprite(sprite, Resource as GMSpriteFrame, sprite.GetFlatLayerList(), _dirtyRect);
        }

        /// <summary>
        /// Only bitmap sprites are reloaded; images without a bitmap adapter are skipped by the
        /// null-conditional call.
        /// </summary>
        public void ForceReload()
        {
            GMSpriteFrame frame = Resource as GMSpriteFrame;
            GMSprite sprite = Resource.Owner as GMSprite;
            foreach (GMSpriteImage image in frame.images)
            {
                if (sprite.type == eGMSpriteType.Bitmap)
                {
                    (image as ResourceBase).adapter<GMSpriteBitmapAdapter>()?.ForceReload();
                }
            }

            if (sprite.type == eGMSpriteType.Bitmap)
            {
                (frame.compositeImage as ResourceBase).adapter<GMSpriteBitmapAdapter>()?.ForceReload();
            }
        }

        /// <summary>
        /// Same traversal as ForceReload, loading instead of reloading each image and then the
        /// composite.
        /// </summary>
        public void EnsureLoaded()
        {
            GMSpriteFrame frame = Resource as GMSpriteFrame;
            GMSprite sprite = Resource.Owner as GMSprite;
            foreach (GMSpriteImage image in frame.images)
            {
                if (sprite.type == eGMSpriteType.Bitmap)
                {
                    (image as ResourceBase).adapter<GMSpriteBitmapAdapter>()?.EnsureLoaded();
                }
            }

            if (sprite.type == eGMSpriteType.Bitmap)
            {
                (frame.compositeImage as ResourceBase).adapter<GMSpriteBitmapAdapter>()?.EnsureLoaded();
            }
        }

        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);
        }

        /// <summary>
        /// Registers load and composite-update callbacks on the frame resource.
        /// </summary>
        public GMSpriteFrameAdapter(ResourceBase _res) : base(_res)
        {
            var res = Resource as GMSpriteFrame;
            res.EnsureLoadedCallback = EnsureLoaded;
            res.UpdateCompositeCallback = UpdateComposite;
        }
    }
}
