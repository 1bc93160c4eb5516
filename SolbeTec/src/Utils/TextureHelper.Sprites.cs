using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using Models = SolbeTec.MVCFormat;

namespace SolbeTec.Utils
{
    /// <summary>
    /// Pixel work on sprite images: the mask bounds of a texture and a frame's layer composite (of
    /// a sprite resource or a sprite model).
    /// </summary>
    public static partial class TextureHelper
    {
        /// <summary>
        /// The smallest box (inclusive edges) holding every pixel of _texture whose alpha is above
        /// _tolerance; null when none is.
        /// </summary>
        public static irect GetTextureBounds(uint _tolerance, TextureRef _texture)
        {
            uint[] pixels = _texture?.GetActualTexture().GetPixelsToArray();
            return pixels == null ? null : GetPixelBounds(_tolerance, pixels, _texture.width, _texture.height);
        }

        /// <summary>
        /// As GetTextureBounds, for _w by _h pixels (one uint each, alpha in the top byte).
        /// </summary>
        public static irect GetPixelBounds(uint _tolerance, uint[] pixels, int w, int h)
        {
            int l = w, t = h, r = -1, b = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if ((pixels[y * w + x] >> 24) > _tolerance)
                    {
                        if (x < l) l = x;
                        if (x > r) r = x;
                        if (y < t) t = y;
                        if (y > b) b = y;
                    }
            return r < 0 ? null : new irect(l, t, r, b, false);
        }

        /// <summary>
        /// Rebuilds _frame's composite image from its layer images: visible layers are blended from
        /// the last (bottom) to the first (top) with their opacity and blend mode. The whole frame is
        /// rebuilt, whatever _dirtyRect covers. Vector sprites have no bitmap composite.
        /// </summary>
        public static void CompositeSprite(GMSprite _sprite, GMSpriteFrame _frame, IList<GMImageLayer> _layers, irect _dirtyRect)
        {
            if (_sprite == null || _frame == null || _layers == null || _sprite.type == eGMSpriteType.Vector) return;
            List<(uint[], float, eLayerBlendType)> sources = new List<(uint[], float, eLayerBlendType)>();
            for (int idx = _layers.Count - 1; idx >= 0; idx--)
            {
                GMImageLayer layer = _layers[idx];
                bool visible = layer.visible;
                for (ResourceBase p = layer.parent; visible && p is GMImageLayer folder; p = p.parent) visible = folder.visible;
                uint[] src = visible ? ((ResourceBase)_frame.adapter<GMSpriteFrameAdapter>().GetLayerImage(layer))?.adapter<GMSpriteBitmapAdapter>()?.GetPixels() : null;
                sources.Add((src, layer.opacity / 100f, layer.blendMode));
            }
            _frame.adapter<GMSpriteFrameAdapter>().UpdateComposite(_sprite.width, _sprite.height, BlendLayers(_sprite.width, _sprite.height, sources));
        }

        /// <summary>
        /// CompositeSprite for the sprite models: the same blend, of the layers shown by _frame; a
        /// layer inside a hidden folder is hidden.
        /// </summary>
        public static void CompositeSprite(Models.GMSprite_Controller _sprite, Models.GMSpriteFrame_Controller _frame, IList<Models.GMImageLayer_Controller> _layers, irect _dirtyRect)
        {
            if (_sprite == null || _frame == null || _layers == null || _sprite.type == Models.eGMSpriteType.Vector) return;
            HashSet<Guid> hidden = new HashSet<Guid>();
            CollectHiddenLayers(_sprite.layers, false, hidden);
            List<(uint[], float, eLayerBlendType)> sources = new List<(uint[], float, eLayerBlendType)>();
            for (int idx = _layers.Count - 1; idx >= 0; idx--)
            {
                Models.GMImageLayer_Controller layer = _layers[idx];
                uint[] src = layer.visible && !hidden.Contains(layer.id) ? (_frame.GetLayerImage(layer.id) as Models.GMSpriteBitmap_Controller)?.GetPixels() : null;
                sources.Add((src, layer.opacity / 100f, (eLayerBlendType)layer.blendMode));
            }
            _frame.UpdateComposite(_sprite.width, _sprite.height, BlendLayers(_sprite.width, _sprite.height, sources));
        }

        private static void CollectHiddenLayers(List<Models.GMImageLayer_Controller> _layers, bool _folderHidden, HashSet<Guid> _hidden)
        {
            if (_layers == null) return;
            foreach (Models.GMImageLayer_Controller layer in _layers)
            {
                if (_folderHidden) _hidden.Add(layer.id);
                if (layer is Models.GMImageFolderLayer_Controller folder) CollectHiddenLayers(folder.layers, _folderHidden || !folder.visible, _hidden);
            }
        }

        /// <summary>
        /// Blends _w by _h layer pixels, the bottom layer first, each with its opacity (0 to 1) and
        /// blend mode; a layer with no (or too few) pixels is skipped.
        /// </summary>
        internal static uint[] BlendLayers(int w, int h, IList<(uint[] pixels, float opacity, eLayerBlendType blendMode)> _layers)
        {
            float[] acc = new float[w * h * 4];
            foreach (var (src, opacity, blendMode) in _layers)
            {
                if (src == null || src.Length < w * h) continue;
                for (int i = 0; i < w * h; i++)
                {
                    float a = ((src[i] >> 24) / 255f) * opacity;
                    if (a <= 0) continue;
                    int o = i * 4;
                    for (int c = 0; c < 3; c++)
                    {
                        float s = ((src[i] >> (c * 8)) & 0xFF) / 255f, d = acc[o + c];
                        float b = blendMode switch
                        {
                            eLayerBlendType.Add => Math.Min(1f, d + s),
                            eLayerBlendType.Subtract => Math.Max(0f, d - s),
                            eLayerBlendType.Multiply => d * s,
                            _ => s,
                        };
                        // blended colour over what is below, by this layer's alpha
                        acc[o + c] = blendMode == eLayerBlendType.Normal ? (s * a + d * acc[o + 3] * (1 - a)) / Math.Max(a + acc[o + 3] * (1 - a), 1e-6f) : d + (b - d) * a;
                    }
                    acc[o + 3] = a + acc[o + 3] * (1 - a);
                }
            }
            uint[] result = new uint[w * h];
            for (int i = 0; i < w * h; i++)
            {
                int o = i * 4;
                result[i] = ((uint)(acc[o + 3] * 255f + 0.5f) << 24) | ((uint)(acc[o + 2] * 255f + 0.5f) << 16) | ((uint)(acc[o + 1] * 255f + 0.5f) << 8) | (uint)(acc[o] * 255f + 0.5f);
            }
            return result;
        }
    }
}
