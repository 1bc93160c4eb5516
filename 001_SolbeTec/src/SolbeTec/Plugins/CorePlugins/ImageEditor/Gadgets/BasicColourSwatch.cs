/*
 * Shows a 16-cell swatch (8 columns by 2 rows) as a tiny texture stretched over the panel's
 * content area. While a mouse button is held, it reports the cell under the pointer through
 * OnColourSelected. The packed array m_colourMap is both the texture's pixel source and the lookup
 * table for picking, so SetCellColour writes the array and re-uploads it to keep the two in step.
 * Mouse-down and mouse-up only toggle an active flag and selection events come from mouse-move, so
 * a press without movement reports nothing.
 */
using System;
using Core.CoreOS.Graphics;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets
{
    internal class BasicColourSwatch : ScrollPanel
    {
        /// <summary>
        /// Receives the picked colour, the raw cell index (which can lie outside the map, see
        /// ColourAtXY) and the single button treated as pressed.
        /// </summary>
        public delegate void SwatchColourSelectCallback(Colour _colour, int _cellIndex, eMouseButtons _buttons);

        public WeakEvent<SwatchColourSelectCallback> OnColourSelected;

        private TextureRef m_colourTex;
        /// <summary>
        /// One packed pixel per cell, with alpha in the top byte, then blue, then green, and red in
        /// the low byte; indexed as column + row * width.
        /// </summary>
        private uint[] m_colourMap;
        private ipoint m_cellDim;
        private int m_cellCount;


        public BasicColourSwatch()
            : base("basic_colour_swatch")
        {
            // Builds the 8 x 2 grey ramp and its texture before any render or mouse handler can
            // run.
            CreateSwatchTexture(8, 2);
            OnRender += RenderEvent;
            OnMouseMove += MouseMoveEvent;
            OnMouseDown += MouseDownEvent;
            OnMouseUp += MouseUpEvent;
        }

        public override void Destroy()
        {
            OnColourSelected = null;
            TextureRef.DisposeTexture(ref m_colourTex);
            base.Destroy();
        }

        /// <summary>
        /// Maps a position given as fractions of the content area (0..1 on each axis) to a cell and
        /// unpacks that cell's colour.
        /// </summary>
        private Colour ColourAtXY(float _rx, float _ry, out int _cellIndex)
        {
            // Example: rx 0.5 and ry 0.75 on the 8 x 2 grid give column 4 and row 1, so the cell
            // is 4 + 1 * 8 = 12.
            int cellIndex = (int) (_rx*m_cellDim.x) + (int) (_ry*m_cellDim.y)*m_cellDim.x;
            _cellIndex = cellIndex; // so consumer can "edit" a selected cell
            // Only the lookup is clamped; the index already reported through _cellIndex stays raw,
            // e.g. rx 0 and ry exactly 1.0 give 0 + 2 * 8 = 16, which SetCellColour then ignores.
            cellIndex = MathHelper.Clamp(cellIndex, 0, m_colourMap.Length - 1);
            var p = m_colourMap[cellIndex];
            // Bytes are read from the low end upward, so with the packing used in this class they
            // come out as red, green, blue, alpha.
            uint byte0 = p & 255;
            uint byte1 = (p >> 8) & 255;
            uint byte2 = (p >> 16) & 255;
            uint byte3 = (p >> 24) & 255;
            return new Colour((int) byte0, (int) byte1, (int) byte2, (int) byte3);
        }

        /// <summary>
        /// Out-of-range indices, including those ColourAtXY reports for edge positions, are skipped
        /// without error.
        /// </summary>
        public void SetCellColour(int _cellIndex, Colour rgb)
        {
            if (_cellIndex >=0 && _cellIndex < m_colourMap.Length)
            {
                int a = 255;
                // Alpha is forced to 255 whatever the incoming colour, so edited cells are opaque.
                m_colourMap[_cellIndex] = (uint) ((a << 24) | (rgb.blue << 16) | (rgb.green << 8) | rgb.red);
                // Re-uploads the whole map so the drawn texture matches the colours returned by
                // later picks.
                m_colourTex.GetActualTexture().UpdateTextureData(0, m_colourMap);
            }
        }

        /// <summary>
        /// Fills a _w x _h grey ramp in index order and keeps the pixel array as m_colourMap, so
        /// the texture and the lookup table share one layout.
        /// </summary>
        private void CreateSwatchTexture(int _w, int _h)
        {
            m_cellDim = new ipoint(_w, _h);
            m_cellCount = _w*_h;
            var pixels = new uint[_w*_h];
            uint a0 = 255;
            for (int x = 0; x < _w; ++x)
            {
                for (int y = 0; y < _h; ++y)
                {
                    var idx = x + (y*_w);
                    // Ramp position: with 16 cells, cell 0 gets 0 and cell 15 gets 1 (idx 6 gives
                    // 0.4); it is passed as the third HsvToRgb argument, with the first two set to
                    // zero.
                    var s = (float) idx/(m_cellCount - 1);
                    var c = ColourHelper.HsvToRgb(0, 0, s, 1);
                    pixels[idx] = (uint) ((a0 << 24) | (c.blue << 16) | (c.green << 8) | c.red);
                }
            }
            var image = new ImageRef(_w, _h, pixels);
            m_colourTex = TextureManager.Create(image);
            m_colourMap = pixels;
        }

        private void RenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
            Scene.DrawTexturedQuadRegion(m_colourTex, _contentArea,
                new rect(0, 0, m_colourTex.width, m_colourTex.height));
        }

        private bool m_bActive;

        private void MouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Only drags report colours; m_bActive is set by MouseDown and cleared by MouseUp.
            if (!m_bActive)
            {
                return;
            }
            rect area = RelativeContentRect;
            // Bounds are inclusive on all sides, so a pointer on the right or bottom edge gives a
            // fraction of exactly 1.
            if (_mousex >= area.x && _mousey >= area.y &&
                _mousex <= area.right && _mousey <= area.bottom)
            {
                eMouseButtons relevantButtons = eMouseButtons.None;
                // When both buttons are down, Left wins and only Left is passed to listeners;
                // other buttons on their own produce no event.
                if ((_buttons & eMouseButtons.Left) != 0)
                {
                    relevantButtons = eMouseButtons.Left;
                }
                else if ((_buttons & eMouseButtons.Right) != 0)
                {
                    relevantButtons = eMouseButtons.Right;
                }
                if (relevantButtons != eMouseButtons.None)
                {
                    // Converts to fractions of the content area for ColourAtXY; e.g. 30 px into a
                    // 120 px wide area gives 0.25.
                    var xr = (_mousex - area.x)/area.w;
                    var yr = (_mousey - area.y)/area.h;
                    int cellIndex;
                    var col = ColourAtXY(xr, yr, out cellIndex);
                    if (OnColourSelected != null)
                        OnColourSelected.Throw(col, cellIndex, relevantButtons);
                }
            }
        }

        private void MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            m_bActive = true;
        }

        private void MouseUpEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            m_bActive = false;
        }
    }
}
