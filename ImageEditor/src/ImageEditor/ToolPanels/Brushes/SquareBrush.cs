/*
 * Supplies square brushes as white pixel masks with alpha in the top byte. LoadBrushes builds a
 * hard-edged brush for each preset size and calls the completion callback straight away. GetBrush
 * returns a cached preset or builds a new square for a custom size, a size increment or smoothing.
 */
using System;
using System.Collections.Generic;

using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Data;

using SolbeTec.Resources;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.ImageEditor.ToolPanels.Brushes
{
    class SquareBrush : IBrushPlugin
    {
        List<BitmapBrush> m_brushes;

        static int[] m_presetSizes = new int[]
        {
        1, 3, 5, 7, 15
        };

        public int Priority 
            => 0;

        public int BrushCount 
            => 5;

        public void LoadBrushes(BrushPluginLoadCallback _completeDel)
        {
            m_brushes = new List<BitmapBrush>();
            foreach (int size in m_presetSizes)
            {
                BitmapBrush brush = MakeBrush(size, false);
                m_brushes.Add(brush);
            }

            _completeDel();
        }

        BitmapBrush MakeBrush(int size, bool _bSmooth)
        {
            uint[] pixels = new uint[size * size];

            // Hard squares are opaque white in every pixel.
            if (!_bSmooth)
            {
                for (int x = 0; x < pixels.Length; x++)
                {
                    pixels[x] = uint.MaxValue;
                }
            }
            else
            {
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        uint a = 255;
                        // Smooth alpha falls off with the larger of the x and y distances from
                        // centre, scaled so the edge sits at 1. For size 5, the centre and its
                        // ring (d of 0 and 0.5) stay at 255, while the outer ring gets 1.125 - 1 =
                        // 0.125, clamped up to 0.25, giving alpha 63. Sizes 1 and 2 skip this and
                        // stay opaque.
                        if (size > 2)
                        {
                            int center = (size - 1) / 2;
                            int dx = Math.Abs(center - x);
                            int dy = Math.Abs(center - y);
                            float d = (float)Math.Max(dx, dy) / center;
                            a = (uint)(MathHelper.Clamp(1.125f - (float)Math.Pow(d, 3), 0.25f, 1.0f) * 255);
                        }
                        uint p = 0xffffff | (a << 24);
                        pixels[x + (y * size)] = p;
                    }
                }
            }

            return new BitmapBrush(size, size, pixels);
        }

        public BitmapBrush GetBrush(int _size, bool _bSmooth)
        {
            if (_size < 1)
            {
                return null;
            }
            return MakeBrush(_size, _bSmooth);
        }

        public BitmapBrush GetBrush(int _nPreset, int _sizeInc, bool _bSmooth)
        {
            if (_nPreset >= 0 && _nPreset < m_brushes.Count)
            {
                if (_sizeInc == 0 && _bSmooth == false)
                {
                    // Only the unmodified hard preset is reused from the list.
                    return m_brushes[_nPreset];
                }
                else
                {
                    // Each increment adds a pixel on every side. A result below one is clamped to
                    // a one-pixel brush rather than returning null, so preset 1 with an increment
                    // of -1 still yields a brush.
                    int size = m_presetSizes[_nPreset] + (_sizeInc * 2);

                    if (size < 1)
                    {
                        size = 1;
                    }

                    return MakeBrush(size, _bSmooth);
                }
            }
            return null;
        }
    }
}
