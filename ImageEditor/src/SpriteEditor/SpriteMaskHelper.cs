/*
 * Finds the bounding rectangle of the texels whose alpha is above a tolerance and builds collision
 * mask textures from sprite frames. GetTextureBounds scans one texture, and CropSpriteByTolerance
 * merges the bounds of several textures into one rectangle. TextureByShapeTolerance uses that
 * rectangle, or the full texture, to draw a black ellipse or diamond into a mask render target.
 * TextureByAlphaTolerance and TextureByMergedAlphaTolerance threshold source alpha into a mask
 * array, downsampling when the mask is smaller than the source, and upload the array to the mask
 * texture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.SpriteEditor
{
    static class SpriteMaskHelper
    {
        /// <summary>The alpha of a texel as the texture data holds it (its top byte).</summary>
        private static uint Alpha(this uint _texel) => _texel >> 24;

        /// <summary>
        /// Passed to Scene.DrawEllipse as its smoothness argument when an ellipse collision mask is
        /// drawn.
        /// </summary>
        public const int MASK_ELLIPSE_SMOOTHNESS = 32;

        /// <summary>
        /// Scans every texel row by row and returns the inclusive left, top, right and bottom of
        /// those with alpha above _tolerance, or an empty irect if none qualify.
        /// </summary>
        public static irect GetTextureBounds(uint _tolerance, TextureRef _texture)
        {
            bool anyPixels = false;

            // left starts past the last column so the first qualifying column replaces it, and a
            // top of -1 marks that no qualifying row has been found yet.
            int width = _texture.width,
                left = width + 1, top = -1,
                right = 0, bottom = 0;

            uint[] imageData = _texture.ActualTexture.ImageRef.Raw;
            // Render targets are read back with GetPixelsToArray instead of using the image's raw
            // array.
            if (_texture.ActualTexture.IsRenderTarget)
            {
                imageData = _texture.ActualTexture.GetPixelsToArray();
            }

            int texWidth = _texture.height;

            // index runs on across rows without being recomputed, so the data is read as tightly
            // packed rows: texel (j, i) is at i * width + j.
            int index = -1;
            for (int i = 0; i < texWidth; ++i)
            {
                for (int j = 0; j < width; j++)
                {
                    index++;

                    // A texel counts only if its alpha is above the tolerance: with 0 any nonzero
                    // alpha counts, and with 255 none can, so the result is empty.
                    if (imageData[index].Alpha() <= _tolerance)
                        continue;

                    anyPixels = true;

                    if (j < left)
                        left = j;
                    // Rows are visited top to bottom, so the first row with a hit is the top edge
                    // and is never overwritten.
                    if (top == -1)
                        top = i;
                    if (j > right)
                        right = j;
                    if (i > bottom)
                        bottom = i;
                }
            }

            if (!anyPixels)
                return new irect();

            return new irect(left, top, right, bottom);
        }

        /// <summary>
        /// Merges the per-texture bounds of every texture into one rectangle; a null or empty list
        /// gives an empty irect.
        /// </summary>
        public static irect CropSpriteByTolerance(IList<TextureRef> _textures, uint _tolerance)
        {
            if (_textures == null || !_textures.Any()) return new irect();

            IList<irect> regions = new List<irect>(_textures.Count);
            foreach (var texture in _textures)
            {
                regions.Add(GetTextureBounds(_tolerance, texture));
            }

            return irect.MergeRects(regions);
        }

        /// <summary>
        /// Draws the sprite's collision shape in black into _textureRef, sized from the sprite's
        /// bounding box mode.
        /// </summary>
        public static void TextureByShapeTolerance(IList<TextureRef> _textures, GMSprite _sprite, TextureRef _textureRef)
        {
            if (_textures == null || !_textures.Any()) return;
            if (_textureRef == null) return;

            irect bboxRect = null;

            switch (_sprite.bboxMode)
            {
                case eBboxMode.Automatic:
                    // Automatic mode pins the box to the origin and adds one to right and bottom,
                    // so merged bounds (5, 3, 40, 30) become (0, 0, 41, 31).
                    bboxRect = CropSpriteByTolerance(_textures, _sprite.collisionTolerance);

                    bboxRect.top = 0;
                    bboxRect.left = 0;

                    bboxRect.right++;
                    bboxRect.bottom++;

                    break;
                // FullImage spans the whole mask texture; any other bbox mode leaves bboxRect
                // null, so nothing is drawn between the push and pop.
                case eBboxMode.FullImage:
                    bboxRect = new irect(0, 0, _textureRef.width, _textureRef.height);
                    break;
            }

            // The render target must be popped after drawing; the pop runs even when no shape is
            // drawn, so the push and pop stay paired.
            Scene.PushRenderTarget(_textureRef, true);
            if (bboxRect != null)
            switch (_sprite.collisionKind)
            {
                case eSpriteColKind.Ellipse:
                    {
                        // Radii are half the box size rounded up, so a width of 31 gives a
                        // horizontal radius of 16.
                        point ellipseCenter = bboxRect.Centre();
                        Scene.DrawEllipse(ellipseCenter.x, ellipseCenter.y,
                                        (float)Math.Ceiling(bboxRect.w * 0.5f),
                                        (float)Math.Ceiling(bboxRect.h * 0.5f),
                                        MASK_ELLIPSE_SMOOTHNESS, Colour.Black);
                        break;
                    }
                // Any collision kind other than ellipse or diamond draws nothing here.
                case eSpriteColKind.Diamond:
                    {
                        Scene.DrawDiamond(bboxRect.left, bboxRect.top,
                                        bboxRect.w, bboxRect.h,
                                        Colour.Black);
                        break;
                    }
            }
            Scene.PopRenderTarget();
        }

        /// <summary>
        /// Writes an opaque black texel into a fresh mask for each source texel inside _bbox whose
        /// alpha is above _tolerance, then uploads the mask.
        /// </summary>
        public static void TextureByAlphaTolerance(Texture _srcTexture, uint _tolerance, TextureRef _maskTexture, rect _bbox)
        {
            if (_srcTexture == null) return;
            if (_maskTexture == null) return;

            var srcTextureData = _srcTexture.ImageRef.Raw;
            if (_srcTexture.IsRenderTarget)
            {
                srcTextureData = _srcTexture.GetPixelsToArray();
            }

            int maskWidth = _maskTexture.width, maskHeight = _maskTexture.height;
            int maskWindow = maskWidth * maskHeight;
            // A new array starts all zero, so every mask texel outside the box, or below
            // tolerance, stays transparent.
            uint[] maskTextureData = new uint[maskWindow];

            int width = _srcTexture.width, height = _srcTexture.height;
            int left = (int)Math.Max(_bbox.left, 0);
            // The bbox right and bottom are inclusive, so one is added to make an exclusive loop
            // end, then clamped to the texture size.
            int right = (int)Math.Min(_bbox.right + 1, width);
            int top = (int)Math.Max(_bbox.top, 0);
            int bottom = (int)Math.Min(_bbox.bottom + 1, height);

            // Sizes are compared by total texel count; when they match, a source index addresses
            // the same texel in the mask.
            if (maskWindow == srcTextureData.Length)
            {
                // Mask texture is the same size as source texture
                for (int i = top; i < bottom; ++i)
                {
                    int index = width * i + left;
                    for (int j = left; j < right; ++j)
                    {
                        // Mask texels are either fully transparent or have a full top (alpha)
                        // byte.
                        maskTextureData[index] = (srcTextureData[index].Alpha() <= _tolerance)
                            ? 0x0 : 0xFF000000;
                        index++;
                    }
                }
            }
            else
            {
                // Mask texture is half the size of the source texture
                // both width and height, so we want to clamp
                // 2x2 squares of pixels at a time to the single mask
                // texel that represents that area.
                // With a 64-wide source and a 32-wide mask, the rate is 2, so two source columns
                // map to one mask texel.
                int horizontalCollapseRate = (int)Math.Ceiling((float)width / (float)maskWidth);
                int verticalCollapseRate = (int)Math.Ceiling((float)height / (float)maskHeight);
                int maskStart = left / horizontalCollapseRate;
                // Counts source columns left in the first mask column: with a rate of 2 and left
                // 3, maskStart is 1 and this is 1, so column 3 goes to mask column 1 and column 4
                // to mask column 2.
                int collapseRateRemainderH = horizontalCollapseRate - (left % horizontalCollapseRate);

                for (int i = top; i < bottom; ++i)
                {
                    int index = width * i + left;
                    // Each source row maps to mask row i / verticalCollapseRate, so several source
                    // rows share one mask row.
                    int maskIndex = (maskWidth * (i / verticalCollapseRate)) + maskStart;
                    var horizontalCollapseCounter = collapseRateRemainderH;
                    for (int j = left; j < right; ++j)
                    {
                        // Texels are only ever set, so a mask texel becomes opaque if any source
                        // texel in its block is above tolerance.
                        if (srcTextureData[index].Alpha() > _tolerance)
                        {
                            maskTextureData[maskIndex] = 0xFF000000;
                        }

                        index++;

                        if (--horizontalCollapseCounter == 0)
                        {
                            horizontalCollapseCounter = horizontalCollapseRate;
                            maskIndex++;
                        }
                    }
                }
            }

            // The finished array replaces the mask texture's data in one upload.
            _maskTexture.GetActualTexture().UpdateTextureData(maskTextureData);
        }

        /// <summary>
        /// Like TextureByAlphaTolerance, but ORs every texture into one shared mask so it covers
        /// the union of all frames.
        /// </summary>
        public static void TextureByMergedAlphaTolerance(IList<TextureRef> _textures, uint _tolerance, TextureRef _maskTexture, rect _bbox)
        {
            if (_textures == null || !_textures.Any()) return;
            if (_maskTexture == null) return;

            int textureWidth = 0, textureHeight = 0;
            uint[] maskTextureData = null;

            int maskWidth = _maskTexture.width, maskHeight = _maskTexture.height;
            int maskWindow = maskWidth * maskHeight;

            foreach (var texture in _textures.Select((_tex) => _tex.GetActualTexture()))
            {
                var srcTextureData = texture.ImageRef.Raw;
                if (texture.IsRenderTarget)
                {
                    srcTextureData = texture.GetPixelsToArray();
                }

                // The mask and the width and height used for every texture come from the first
                // texture in the list.
                if (maskTextureData == null)
                {
                    maskTextureData = new uint[maskWindow];
                    textureWidth = texture.width;
                    textureHeight = texture.height;
                }

                int width = textureWidth, height = textureHeight;
                int left = (int)Math.Max(_bbox.left, 0);
                int right = (int)Math.Min(_bbox.right + 1, width);
                int top = (int)Math.Max(_bbox.top, 0);
                int bottom = (int)Math.Min(_bbox.bottom + 1, height);

                if (maskWindow == srcTextureData.Length)
                {
                    // Mask texture is the same size as source texture
                    for (int i = top; i < bottom; ++i)
                    {
                        int index = width * i + left;
                        for (int j = left; j < right; ++j)
                        {
                            // Unlike the single-texture version, below-tolerance texels are
                            // skipped rather than written as zero, so an earlier frame's opaque
                            // texel is never cleared.
                            if (srcTextureData[index].Alpha() > _tolerance)
                            {
                                maskTextureData[index] = 0xFF000000;
                            }
                            index++;
                        }
                    }
                }
                else
                {
                    // Mask texture is half the size of the source texture
                    // both width and height, so we want to clamp
                    // 2x2 squares of pixels at a time to the single mask
                    // texel that represents that area.
                    int horizontalCollapseRate = (int)Math.Ceiling((float)width / (float)maskWidth);
                    int verticalCollapseRate = (int)Math.Ceiling((float)height / (float)maskHeight);
                    int maskStart = left / horizontalCollapseRate;
                    int collapseRateRemainderH = horizontalCollapseRate - (left % horizontalCollapseRate);

                    for (int i = top; i < bottom; ++i)
                    {
                        int index = width * i + left;
                        int maskIndex = (maskWidth * (i / verticalCollapseRate)) + maskStart;
                        var horizontalCollapseCounter = collapseRateRemainderH;
                        for (int j = left; j < right; ++j)
                        {
                            if (srcTextureData[index].Alpha() > _tolerance)
                            {
                                maskTextureData[maskIndex] = 0xFF000000;
                            }

                            index++;

                            if (--horizontalCollapseCounter == 0)
                            {
                                horizontalCollapseCounter = horizontalCollapseRate;
                                maskIndex++;
                            }
                        }
                    }
                }
            }

            if (maskTextureData == null)
                return;

            // The merged mask is uploaded once, after all textures have been added to it.
            _maskTexture.GetActualTexture().UpdateTextureData(maskTextureData);
        }
    }
}
