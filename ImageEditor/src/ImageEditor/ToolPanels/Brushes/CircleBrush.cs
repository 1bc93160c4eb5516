/*
 * Supplies round brushes to the image editor as white pixel masks whose alpha byte carries the
 * shape. LoadBrushes builds one hard-edged brush per preset diameter and then calls the completion
 * callback. GetBrush either returns a cached preset or generates a new mask for a custom size, a
 * size offset or smoothing. An alternative loader reads brush images from disk and calls back once
 * every load has reported.
 */
using System;

using SolbeTec;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Core.Utils;

using SolbeTec.Resources;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.ImageEditor.ToolPanels.Brushes
{
    class CircleBrush : IBrushPlugin
    {
        /// <summary>
        /// Preset brushes, indexed like m_presetSizes, filled by whichever loader ran.
        /// </summary>
        BitmapBrush[] m_brushes;

        static String[] m_brushFiles = new String[]
        {
        "brush_3.png",
        "brush_5.png",
        "brush_soft15.png",
        "brush_soft31.png"
        };

        static float[] m_presetSizes = new float[]
        {
        3.0f, 5.0f, 7.0f, 15.0f, 31.0f
        };

        const string kBrushImagePath = "ImageEditor\\Brush";

        public int Priority => 10;

        public int BrushCount => 5;

        public void LoadBrushes(BrushPluginLoadCallback _completeDel)
        {
            LoadBrushes_Generated(_completeDel);
        }

        public void LoadBrushes_FromImages(BrushPluginLoadCallback _completeDel)
        {
            m_brushes = new BitmapBrush[4];
            // Counts outstanding loads; the callback fires when the last one reports, whether it
            // succeeded or not, so a failed load leaves its slot null.
            int count = m_brushFiles.Length;

            for (int b = 0; b < m_brushFiles.Length; b++)
            {
                // Copied per iteration so each callback stores into its own slot.
                int nBrush = b;
                ImageManager.Load(RalvoVel.Combine(kBrushImagePath, m_brushFiles[b]), (ImageRef _imgRef, bool _bSuccess, bool _manualUpdate, irect _dirtyRect) =>
                {
                    if (_bSuccess)
                    {
                        AddBrushImage(nBrush, _imgRef);
                    }
                    if (--count <= 0)
                    {
                        _completeDel();
                    }
                });
            }
        }

        void AddBrushImage(int nBrush, ImageRef imgRef)
        {
            BitmapBrush brush = new BitmapBrush(imgRef.width, imgRef.height, imgRef.Raw);
            m_brushes[nBrush] = brush;
        }

        public void LoadBrushes_Generated(BrushPluginLoadCallback _completeDel)
        {
            m_brushes = new BitmapBrush[m_presetSizes.Length];
            for (int b = 0; b < m_presetSizes.Length; b++)
            {
                float fSize = m_presetSizes[b];
                m_brushes[b] = GenerateBrush(fSize, false);
            }

            _completeDel();
        }

        private BitmapBrush GenerateBrush(float _diameter, bool _bSmooth)
        {
            // The mask is a whole number of pixels wide with the circle centred on it; each pixel
            // is tested at its centre against the radius.
            int intSize = (int)Math.Ceiling(_diameter);
            float radius = (intSize * 0.5f);
            uint[] alphaBuffer = new uint[intSize * intSize];
            float offset = intSize / 2f;
            float offset2 = intSize / 2f;

            for (int y = 0; y < intSize; y++)
            {
                for (int x = 0; x < intSize; x++)
                {
                    float distanceX = x + 0.5f - offset;
                    float distanceY = y + 0.5f - offset2;
                    // Negative inside the circle, positive outside.
                    float distanceToRadius = (float)Math.Sqrt(distanceX * distanceX + distanceY * distanceY) - radius;

                    float alphaRatio = 0.0f;
                    if (_bSmooth)
                    {
                        if (distanceToRadius < 0.5f)
                        {
                            if (distanceToRadius > -0.5f)
                            {
                                // The smooth edge ramps alpha linearly across one pixel straddling
                                // the rim: a pixel centre exactly on the rim gets 0.5, giving
                                // alpha 127.
                                alphaRatio = -distanceToRadius + 0.5f;
                            }
                            else
                            {
                                alphaRatio = 1.0f;
                            }
                        }
                    }
                    else
                    {
                        // The hard edge keeps a pixel only if its centre is clearly inside. For
                        // diameter 3 (radius 1.5), a corner centre lies about 1.414 away, giving
                        // -0.0858, which is not below -0.086, so the corners stay empty and the
                        // brush is a five-pixel plus.
                        if (distanceToRadius < -0.086f)
                        {
                            alphaRatio = 1.0f;
                        }
                    }

                    uint a = (uint)(alphaRatio * 255);
                    // Alpha goes in the top byte over white RGB.
                    uint col = (a << 24) | 0xffffff;
                    alphaBuffer[x + y * intSize] = col;
                }
            }

            return new BitmapBrush(intSize, intSize, alphaBuffer);
        }

        /// <summary>
        /// The int size is used directly as the diameter; sizes below one give no brush.
        /// </summary>
        public BitmapBrush GetBrush(int _size, bool _bSmooth)
        {
            if (_size < 1)
            {
                return null;
            }

            return GenerateBrush(_size, _bSmooth);
        }

        public BitmapBrush GetBrush(int _nPreset, int _scaleOffset, bool _bSmooth)
        {
            if (_nPreset >= 0 && _nPreset < m_brushes.Length)
            {
                // Only the unmodified hard preset is cached; any other request is generated on
                // each call.
                if (_scaleOffset == 0 && _bSmooth == false)
                {
                    return m_brushes[_nPreset];
                }
                else
                {
                    // Each offset step adds two pixels to the diameter, one per side: preset 3
                    // with offset 1 gives 5, and with offset -2 gives -1, which returns null.
                    float fSize = m_presetSizes[_nPreset] + (_scaleOffset * 2);
                    if (fSize < 1.0f)
                    {
                        return null;
                    }
                    else
                    {
                        return GenerateBrush(fSize, _bSmooth);
                    }
                }

            }
            return null;
        }
    }
}
