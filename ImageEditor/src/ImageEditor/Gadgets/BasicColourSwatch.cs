/*
 * Provides a grid of colour cells, 8 by 2 by default, that reports the clicked cell's colour and
 * index. CreateSwatchTexture builds one texture pixel per cell and keeps the same packed array in
 * m_colourMap. RenderEvent stretches that small texture over the panel, so each cell fills an
 * equal block. While a button is held between mouse down and mouse up, mouse moves convert the
 * pointer to a cell, unpack its colour and raise OnColourSelected. SetCellColour overwrites one
 * entry and re-uploads the whole map to the texture.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using System;

namespace SolbeTec.Plugins.ImageEditor.Gadgets
{
  using ipoint = SolbeTec.Core.Utils.ipoint;

  internal class BasicColourSwatch : ScrollPanel
  {
    public delegate void SwatchColourSelectCallback(Colour _colour, int _cellIndex, eMouseButtons _buttons);
    public WeakEventStruct<SwatchColourSelectCallback> OnColourSelected = new WeakEventStruct<SwatchColourSelectCallback>();

    TextureRef m_colourTex;
    /// <summary>
    /// This is the array built in CreateSwatchTexture. It is packed with alpha in the top byte and
    /// red in the low byte, and indexed x + y * m_cellDim.x.
    /// </summary>
    uint[] m_colourMap;
    ipoint m_cellDim;//number of cells in x and y dimensions
    int m_cellCount;
    bool m_bActive;

    public BasicColourSwatch() : base("basic_colour_swatch")
    {
      // Sixteen cells are created here. m_cellDim, m_cellCount and m_colourMap must be set before
      // any event can call ColourAtXY.
      CreateSwatchTexture(8, 2);
      OnRender.DoEveryTime(RenderEvent);
      OnMouseMove.DoEveryTime(MouseMoveEvent);
      OnMouseDown.DoEveryTime(MouseDownEvent);
      OnMouseUp.DoEveryTime(MouseUpEvent);
    }

    public override void Destroy()
    {
      OnColourSelected.ClearListeners();
      TextureRef.DisposeTexture(ref m_colourTex);
      base.Destroy();
    }

    private Colour ColourAtXY(float _rx, float _ry, out int _cellIndex)
    {
      // Truncation picks the cell. With the 8x2 grid, (0.5, 0.75) gives column 4, row 1, and index
      // 4 + 1 * 8 = 12.
      int iCellx = (int)(_rx * (float)(m_cellDim.x));
      int iCelly = (int)(_ry * (float)m_cellDim.y);
      int iCellIdx = iCellx + iCelly * m_cellDim.x;
      // The out index is assigned before clamping, while the colour is read from the clamped
      // index.
      _cellIndex = iCellIdx;
      iCellIdx = MathHelper.Clamp(iCellIdx, 0, m_colourMap.Length - 1);
      uint colInt = m_colourMap[iCellIdx];

      // Unpacks in the reverse of the packing order used in SetCellColour and CreateSwatchTexture.
      uint red = colInt & 0xff;
      uint green = (colInt >> 8) & 0xff;
      uint blue = (colInt >> 16) & 0xff;
      uint alpha = (colInt >> 24) & 0xff;
      // The bytes are unpacked in the same order used to pack them and passed to Colour as red,
      // green, blue.
      return new Colour((int)red, (int)green, (int)blue, (int)alpha);
    }

    public void SetCellColour(int _cellIndex, Colour rgb)
    {
      // An index outside the map is ignored without any change.
      if (_cellIndex >= 0 && _cellIndex < m_colourMap.Length)
      {
        int a = 0xff;
        // make sure the texture data is set to the rules as asked (RGBA) technically making it (BGRA)
        m_colourMap[_cellIndex] = (uint)(a << 24 | (rgb.blue << 16) | (rgb.green << 8) | (rgb.red));
        // The entire map is uploaded again even though only one cell changed.
        m_colourTex.GetActualTexture().UpdateTextureData(m_colourMap);
      }
    }

    private void CreateSwatchTexture(int _w, int _h)
    {
      m_cellDim = new ipoint(_w, _h);
      m_cellCount = _w * _h;

      uint[] data = new uint[_w *_h];
      uint a = 255;

      for (int x = 0; x < _w; x++)
      {
        for (int y = 0; y < _h; y++)
        {
          // The index is computed explicitly, so the x-outer loop order still fills the array in
          // row-major layout.
          int i = x + y * _w;
          // The value runs from 0 for the first cell to 1 for the last. With zero saturation this
          // fills the cells with a grey ramp, for example i = 5 of 16 gives 5 / 15 ≈ 0.333.
          float hue = (float)i / (float)(m_cellCount - 1);
          Colour col = ColourHelper.HsvToRgb(0.0f, 0.0f, hue, 1.0f);
          data[i] = (a << 24 | (uint)(col.blue << 16) | (uint)(col.green << 8) | (uint)(col.red));
        }
      }

      ImageRef img = new ImageRef(_w, _h, data, false);
      m_colourTex = TextureManager.Create(img);
      // The field refers to the same array that was handed to ImageRef, and SetCellColour later
      // writes into it.
      m_colourMap = data;
    }

    void RenderEvent(System.TimeSpan _deltatime, rect _contentArea)
    {
      var _tex = m_colourTex;
      Scene.DrawTexturedQuadRegion(_tex, _contentArea, new rect(0, 0, _tex.width, _tex.height, true));
    }

    void MouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      if (!m_bActive) return;
      rect rcArea = RelativeContentRect;

      //get relative mouse pos            
      if (_mousex >= rcArea.x && _mousey >= rcArea.y &&
        _mousex <= rcArea.right && _mousey <= rcArea.bottom)
      {
        eMouseButtons buttons = 0;
        // Middle is not accepted here, so a middle-only drag reports nothing.
        if ((_buttons & eMouseButtons.Left) > 0)
          buttons = eMouseButtons.Left;
        else if ((_buttons & eMouseButtons.Right) > 0)
          buttons = eMouseButtons.Right;

        if (buttons != eMouseButtons.None)
        {
          //get the hue selector
          float fRealx = (_mousex - rcArea.x);
          float fRealy = (_mousey - rcArea.y);

          float rx = fRealx / rcArea.w;
          float ry = fRealy / rcArea.h;

          int iCellIdx;
          Colour col = ColourAtXY(rx, ry, out iCellIdx);
          if (OnColourSelected.HasListeners)
            OnColourSelected.Throw(col, iCellIdx, buttons);
        }
      }
    }
    void MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      m_bActive = true;
    }

    void MouseUpEvent(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      m_bActive = false;
    }
  }
}
