/*
 * Builds a 128 by 128 colour swatch once at construction, draws it stretched over the content area
 * each frame, and reports the colour under the cursor while a button is held. Mouse down sets an
 * active flag and mouse up clears it, so only moves made between the two, inside the content rect,
 * raise OnColourSelected. ColourAtXY both fills the texture and converts cursor positions, so a
 * picked colour matches the pixel drawn under the cursor.
 */
using System;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Attributes;
using SolbeTec.GUI.Events;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Scripting;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Plugins.CorePlugins.ImageEditor;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets.Sprite;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Tools;
using SolbeTec.Resources;

using Core.CoreOS.Input;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets
{	
	internal class BasicColourPicker : ScrollPanel
	{
		public WeakEvent<ColourSelectCallback> OnColourSelected;
		public delegate void ColourSelectCallback(Colour _colour, eMouseButtons _buttons);
		
		private TextureRef m_colourTex;
		/// <summary>
		/// Set by MouseDownEvent and cleared by MouseUpEvent; MouseMoveEvent ignores all moves
		/// while it is false.
		/// </summary>
		private bool m_bActive;
		
		public BasicColourPicker() : base("basic_colour_picker")
		{
			OnRender += RenderEvent;
			OnMouseMove += MouseMoveEvent;
			OnMouseDown += MouseDownEvent;
			OnMouseUp += MouseUpEvent;
			CreateColourTexture(128, 128);
		}
		/// <summary>
		/// Drops the listeners and releases the swatch texture before the base teardown runs.
		/// </summary>
		public override void Destroy()
		{
			OnColourSelected = null;
			TextureRef.DisposeTexture(ref m_colourTex);
			base.Destroy();
		}
		
		private void CreateColourTexture(int _width, int _height)
		{
			uint[] pixels = new uint[_width * _height];
			uint alpha = 255;
			Colour col;
			
			for (int i=0; i<_height; ++i) {
				for (int j=0; j<_width; ++j) {
					ColourAtXY((float)j / (float)_width, (float)i / (float)_height, out col);
					// Packs each pixel with opaque alpha in the top byte, then blue, green and red
					// in the lowest byte.
					pixels[i * _width + j] = (alpha << 24) | (uint)(col.blue << 16) | (uint)(col.green << 8) | (uint)col.red;
				}
			}
			ImageRef imageRef = new ImageRef(_width, _height, pixels, false);
			m_colourTex = TextureManager.Create(imageRef);
			
		}
		
		/// <summary>
		/// Maps relative coordinates in 0..1 to a colour: the y value gives hue in degrees, and the
		/// x value scales the two other factors. For example, x 0.25 gives white 0.5 and black 1, x
		/// 0.75 gives white 1 and black 0.5, and y 0.5 gives 180 degrees.
		/// </summary>
		private void ColourAtXY(float _rx, float _ry, out Colour _col)
		{
			float degrees = _ry * 360.0f;
			
			float white = 1.0f;
			float black = 1.0f;
			
			if (_rx < 0.5f)
			{
				white = _rx * 2.0f;
			}
			else
			{
				black = 2.0f - _rx * 2.0f;
			}
			
			_col = ColourHelper.HsvToRgb(degrees, black, white, 1.0f);
		}


		private void RenderEvent(TimeSpan _deltatime, rect _contentArea)
		{
			// The source region is the whole texture, so the 128 by 128 swatch is scaled to
			// whatever size the content area has.
			Scene.DrawTexturedQuadRegion(m_colourTex, _contentArea, new rect(0, 0, m_colourTex.width, m_colourTex.height, true), null, null);
		}
		
		private void MouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (!m_bActive)
			{
				return;
			}
			
			rect relContent = RelativeContentRect;
			
			if (_mousex >= relContent.x && _mousey >= relContent.y && _mousex <= relContent.right && _mousey <= relContent.bottom)
			{
				// Reduces the held buttons to a single one, with left taking priority over right
				// and right over middle.
				eMouseButtons buttons = eMouseButtons.None;
				if ((_buttons & eMouseButtons.Left) != 0)
				{
					buttons = eMouseButtons.Left;
				}
				else if ((_buttons & eMouseButtons.Right) != 0)
				{
					buttons = eMouseButtons.Right;
				}
				else if ((_buttons & eMouseButtons.Middle) != 0)
				{
					buttons = eMouseButtons.Middle;
				}
				
				// A zero-width or zero-height content rect would make the divisions below invalid,
				// so no colour is picked in that case.
				if (buttons != eMouseButtons.None && relContent.w > 0.0f && relContent.h > 0.0f)
				{
					float rx = MathHelper.Clamp((_mousex - relContent.x) / relContent.w, 0.0f, 1.0f);
					float ry = MathHelper.Clamp((_mousey - relContent.y) / relContent.h, 0.0f, 1.0f);
					Colour col;
					ColourAtXY(rx, ry, out col);
					
					if (OnColourSelected != null)
					{
						// The argument array follows the delegate's parameter order: colour first,
						// then the button.
						OnColourSelected.Throw(new object[] {col, buttons});
					}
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
