using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Utils
{
    /// <summary>
    /// Nine-slice drawing of a sprite frame, and the 3x3 cell numbering the sprite editor uses
    /// (row-major, 0..8; the four corners have no slice of their own).
    /// </summary>
    public static class NineSliceHelper
    {
        private static readonly GMNineSliceData.eSlice[] ms_cellSlices =
        {
            GMNineSliceData.eSlice.None,   GMNineSliceData.eSlice.Top,    GMNineSliceData.eSlice.None,
            GMNineSliceData.eSlice.Left,   GMNineSliceData.eSlice.Centre, GMNineSliceData.eSlice.Right,
            GMNineSliceData.eSlice.None,   GMNineSliceData.eSlice.Bottom, GMNineSliceData.eSlice.None,
        };

        /// <summary>
        /// The cell (0..8) of a slice, or -1 for None and NumSlice.
        /// </summary>
        public static int SliceEnumToIndex(GMNineSliceData.eSlice _slice)
        {
            if (_slice == GMNineSliceData.eSlice.None)
                return -1;
            return Array.IndexOf(ms_cellSlices, _slice);
        }

        /// <summary>
        /// The slice of a cell (0..8); corners and cells outside the grid give None.
        /// </summary>
        public static GMNineSliceData.eSlice SliceIndexToEnum(int _index)
        {
            if (_index < 0 || _index >= ms_cellSlices.Length)
                return GMNineSliceData.eSlice.None;
            return ms_cellSlices[_index];
        }

        /// <summary>
        /// Adds the nine pieces of _texture to _builder over the item's local area (0,0)-(width,height),
        /// which the current matrix scales by _scale. The borders keep their pixel size on screen (shrunk
        /// together when the item is smaller than both borders); the edges and the centre fill the rest
        /// as their tile mode says.
        /// </summary>
        public static void RenderTexture(GMNineSliceData _nineSlice, TextureRef _texture, point _scale, Colour _colour, PrimitiveBuilder<VertexFormatXYCUV> _builder)
        {
            float sx = Math.Abs(_scale.x);
            float sy = Math.Abs(_scale.y);
            if (sx <= 0f || sy <= 0f)
                return;

            float tw = _texture.width;
            float th = _texture.height;
            float[] srcX = { 0f, _nineSlice.left, tw - _nineSlice.right, tw };
            float[] srcY = { 0f, _nineSlice.top, th - _nineSlice.bottom, th };
            float[] dstX = BorderEdges(tw, _nineSlice.left, _nineSlice.right, sx);
            float[] dstY = BorderEdges(th, _nineSlice.top, _nineSlice.bottom, sy);

            for (int cy = 0; cy < 3; ++cy)
            {
                for (int cx = 0; cx < 3; ++cx)
                {
                    GMNineSliceData.eSlice slice = ms_cellSlices[cx + cy * 3];
                    GMNineSliceData.eTileMode mode = slice == GMNineSliceData.eSlice.None ? GMNineSliceData.eTileMode.Stretch : _nineSlice.tileMode[(int)slice];
                    if (mode == GMNineSliceData.eTileMode.Hide)
                        continue;

                    // Edges tile along their length only, the centre both ways, corners never.
                    GMNineSliceData.eTileMode modeX = (slice == GMNineSliceData.eSlice.Top || slice == GMNineSliceData.eSlice.Bottom || slice == GMNineSliceData.eSlice.Centre) ? mode : GMNineSliceData.eTileMode.Stretch;
                    GMNineSliceData.eTileMode modeY = (slice == GMNineSliceData.eSlice.Left || slice == GMNineSliceData.eSlice.Right || slice == GMNineSliceData.eSlice.Centre) ? mode : GMNineSliceData.eTileMode.Stretch;

                    AddCell(_builder, _colour, tw, th,
                        srcX[cx], srcX[cx + 1], dstX[cx], dstX[cx + 1], modeX, sx,
                        srcY[cy], srcY[cy + 1], dstY[cy], dstY[cy + 1], modeY, sy);
                }
            }

            _builder.End(_close: false);
        }

        /// <summary>
        /// Local edges of the three columns (or rows) of a side of _size texels with borders _low and _high
        /// that keep their texel size on screen at _scale.
        /// </summary>
        private static float[] BorderEdges(float _size, float _low, float _high, float _scale)
        {
            float screen = _size * _scale;
            float shrink = (_low + _high) > screen ? screen / (_low + _high) : 1f;
            return new[] { 0f, _low * shrink / _scale, _size - _high * shrink / _scale, _size };
        }

        private static void AddCell(PrimitiveBuilder<VertexFormatXYCUV> _builder, Colour _colour, float _tw, float _th,
            float _sx0, float _sx1, float _dx0, float _dx1, GMNineSliceData.eTileMode _modeX, float _scaleX,
            float _sy0, float _sy1, float _dy0, float _dy1, GMNineSliceData.eTileMode _modeY, float _scaleY)
        {
            if (_sx1 <= _sx0 || _sy1 <= _sy0 || _dx1 <= _dx0 || _dy1 <= _dy0)
                return;

            // A tile keeps its texel size on screen, so one tile spans (texels / scale) local units.
            float tileW = _modeX == GMNineSliceData.eTileMode.Stretch ? _dx1 - _dx0 : (_sx1 - _sx0) / _scaleX;
            float tileH = _modeY == GMNineSliceData.eTileMode.Stretch ? _dy1 - _dy0 : (_sy1 - _sy0) / _scaleY;

            int rows = TileCount(_dy1 - _dy0, tileH);
            int cols = TileCount(_dx1 - _dx0, tileW);
            for (int row = 0; row < rows; ++row)
            {
                float y = _dy0 + row * tileH;
                float y1 = Math.Min(y + tileH, _dy1);
                float fy = (y1 - y) / tileH;
                if (fy < 0.9999f && _modeY == GMNineSliceData.eTileMode.BlankRepeat)
                    break;
                TileSpan(_sy0, _sy1, fy, _modeY == GMNineSliceData.eTileMode.Mirror && (row & 1) == 1, out float v0, out float v1);

                for (int col = 0; col < cols; ++col)
                {
                    float x = _dx0 + col * tileW;
                    float x1 = Math.Min(x + tileW, _dx1);
                    float fx = (x1 - x) / tileW;
                    if (fx < 0.9999f && _modeX == GMNineSliceData.eTileMode.BlankRepeat)
                        break;
                    TileSpan(_sx0, _sx1, fx, _modeX == GMNineSliceData.eTileMode.Mirror && (col & 1) == 1, out float u0, out float u1);

                    u0 /= _tw; u1 /= _tw;
                    float tv0 = v0 / _th, tv1 = v1 / _th;
                    _builder.AddXYCUV(x, y, _colour, u0, tv0);
                    _builder.AddXYCUV(x1, y, _colour, u1, tv0);
                    _builder.AddXYCUV(x1, y1, _colour, u1, tv1);
                    _builder.AddXYCUV(x1, y1, _colour, u1, tv1);
                    _builder.AddXYCUV(x, y1, _colour, u0, tv1);
                    _builder.AddXYCUV(x, y, _colour, u0, tv0);
                }
            }
        }

        /// <summary>
        /// How many tiles of _tile cover _length, the last one possibly cut short.
        /// </summary>
        private static int TileCount(float _length, float _tile)
        {
            return Math.Max(1, (int)Math.Ceiling(_length / _tile - 0.0001f));
        }

        /// <summary>
        /// The texel span of a tile cut to the fraction _part of its length; a mirrored tile runs backwards.
        /// </summary>
        private static void TileSpan(float _s0, float _s1, float _part, bool _mirrored, out float _t0, out float _t1)
        {
            float len = (_s1 - _s0) * _part;
            if (_mirrored)
            {
                _t0 = _s1;
                _t1 = _s1 - len;
            }
            else
            {
                _t0 = _s0;
                _t1 = _s0 + len;
            }
        }
    }
}
