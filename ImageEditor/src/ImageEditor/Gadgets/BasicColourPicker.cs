/*
 * Provides a hue/saturation/value colour picker panel that reports the colour under the pointer
 * while a mouse button is held. The constructor builds a fixed 128x128 gradient texture by
 * sampling ColourAtXY, and RenderEvent stretches that texture over the content area. Mouse down
 * and mouse up set and clear m_bActive. Mouse moves in between map the pointer through the same
 * ColourAtXY and raise OnColourSelected. Destroy clears the listeners and disposes the texture.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using System;

namespace SolbeTec.Plugins.ImageEditor.Gadgets
{
  internal class BasicColourPicker : ScrollPanel
  {
    public delegate void ColourSelectCallback(Colour _colour, eMouseButtons _buttons);
    public WeakEventStruct<ColourSelectCallback> OnColourSelected = new WeakEventStruct<ColourSelectCallback>();

    TextureRef m_colourTex;
    /// <summary>
    /// Set by MouseDownEvent and cleared by MouseUpEvent. Only moves made between the two produce
    /// colours, and a press alone raises nothing.
    /// </summary>
    bool m_bActive;

    public BasicColourPicker() : base("basic_colour_picker")
    {
      OnRender.DoEveryTime(RenderEvent);
      OnMouseMove.DoEveryTime(MouseMoveEvent);
      OnMouseDown.DoEveryTime(MouseDownEvent);
      OnMouseUp.DoEveryTime(MouseUpEvent);
      
      // The texture size does not depend on the panel size. RenderEvent scales the texture to
      // whatever content area it is given.
      CreateColourTexture(128, 128);
    }

    public override void Destroy()
    {
      OnColourSelected.ClearListeners();
      TextureRef.DisposeTexture(ref m_colourTex);
      base.Destroy();
    }

    void CreateColourTexture(int _width, int _height)
    {
      // Row-major layout: pixel (x, y) is stored at y * _width + x.
      uint[] data = new uint[_width * _height];
      uint a = 255;
      for (int y = 0; y < _height; y++)
      {
        for (int x = 0; x < _width; x++)
        {
          Colour c;
          // The ratio never reaches 1. For the last column, x = 127 gives 127/128 = 0.9921875.
          ColourAtXY((float)x / _width, (float)y / _height, out c);

          // Packs alpha into the top byte, then blue, green, and red in the low byte. For example,
          // red 255, green 0, blue 0 gives 0xFF0000FF.
          data[y * _width + x] = (a << 24 | (uint)(c.blue << 16) | (uint)(c.green << 8) | (uint)(c.red));
        }
      }

      ImageRef img = new ImageRef(_width, _height, data, false);
      m_colourTex = TextureManager.Create(img);
    }

    /// <summary>
    /// The left half ramps value from 0 to 1 at full saturation, and the right half keeps value at
    /// 1 while saturation falls from 1 to 0. Vertical position maps to hue from 0 to 360. For
    /// example, (0.25, 0.5) gives h = 180, s = 1, v = 0.5, and (0.75, 0.5) gives s = 0.5, v = 1.
    /// </summary>
    void ColourAtXY(float _rx, float _ry, out Colour _col)
    {
      //map to hsv space
      float h = _ry * 360.0f;
      float v = 1.0f;
      float s = 1.0f;
      if (_rx < 0.5f)
      {
        v = _rx * 2.0f;
      }
      else
      {
        s = 2.0f - 2.0f * _rx;
      }

      _col = ColourHelper.HsvToRgb(h, s, v, 1.0f);
    }

    void RenderEvent(System.TimeSpan _deltatime, rect _contentArea)
    {
      var _tex = m_colourTex;
      Scene.DrawTexturedQuadRegion(_tex, _contentArea, new rect(0, 0, _tex.width, _tex.height, true));
    }

    void MouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      if (!m_bActive)
        return;
      rect rcArea = RelativeContentRect;

      //get relative mouse pos            
      if (_mousex >= rcArea.x && _mousey >= rcArea.y &&
        _mousex <= rcArea.right && _mousey <= rcArea.bottom)
      {
        eMouseButtons buttons = 0;
        // Only one button is reported, with Left taking priority over Right and Right over Middle.
        if ((_buttons & eMouseButtons.Left) > 0)
          buttons = eMouseButtons.Left;
        else if ((_buttons & eMouseButtons.Right) > 0)
          buttons = eMouseButtons.Right;
        else if ((_buttons & eMouseButtons.Middle)>0)
          buttons = eMouseButtons.Middle;

        if (buttons != eMouseButtons.None)
        {
          //get the hue selector
          if (rcArea.w > 0.0f && rcArea.h > 0.0f)
          {
            float fRealx = (_mousex - rcArea.x);
            float fRealy = (_mousey - rcArea.y);
            float fTotw = rcArea.w;
            float fToth = rcArea.h;

            // The ratios are clamped to the same 0..1 range the texture was sampled over. On the
            // inclusive right edge, rx = 1 gives s = 0 and v = 1.
            float rx = MathHelper.Clamp(fRealx / fTotw, 0.0f, 1.0f);
            float ry = MathHelper.Clamp(fRealy / fToth, 0.0f, 1.0f);

            Colour col;
            ColourAtXY(rx, ry, out col);

            if (OnColourSelected.HasListeners)
              OnColourSelected.Throw(col, buttons);
          }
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
