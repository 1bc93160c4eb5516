/*
 * Draws a colour swatch for a selected colour over a tiled backing texture. The constructor styles
 * the backing and registers the render handler. SetSelectedColour stores the colour and flags a
 * redraw. Each render draws the backing, then the optional colour quad, then raises
 * OnRenderTopLayer so listeners can draw on top. Loading, layout and saving are handed to
 * LayoutManager.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using System;
using System.Xml;

namespace SolbeTec.GUI.Gadgets
{
	public class ColourSelected : GUIBase, IGadget
	{
		private Colour Colour;

		[CSS("backing_colour", "colour of backing texture", eCSSMode.Style)]
		public Colour BackingColour { get; set; } = Colour.White;

		[CSS("show_colour", "whether selected colour is rendered", eCSSMode.Style)]
		public bool ShowColour { get; set; } = true;

		private GUIStyle Backing;

		private bool m_bAlphaGradient;
		public bool AlphaGradient
		{
			get { return m_bAlphaGradient; }
			set { m_bAlphaGradient = value; RequireRender = true; }
		}

		public WeakEventStruct<RenderCallback> OnRenderTopLayer = new();

		public ColourSelected() : base("colour_selected")
		{
			Colour = Colour.White;
			Backing = new GUIStyle();
			StyleManager.Set(Backing, "selected_colour_backing");
			OnRender.DoEveryTime(RenderColourSelectedEvent);
		}

		public override void Destroy()
		{
			Backing.Destroy();
			base.Destroy();
		}

		public void Load(XmlElement _node)
		{
			LayoutManager.BasicLoad(this, _node);
		}

		public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
		{
			LayoutManager.BasicAddLayout(this, _node, _instance, true);
		}

		public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
		}

		public void RenderColourSelectedEvent(TimeSpan _delta, rect _rect)
		{
			// UVs are the rect size divided by the backing's pixel size, so the texture repeats
			// rather than stretches: a rect 64 wide over a 16-pixel backing gives fU1 = 4.
			float fU1 = _rect.w / Backing.Width.ToPixels(this);
			float fV1 = _rect.h / Backing.Height.ToPixels(this);
			DrawQuad(Backing.Frame.FrameTexture, BackingColour, BackingColour, 0.0f, 0.0f, fU1, fV1, _rect);

			if (ShowColour)
			{
				// With AlphaGradient, the top edge is an opaque copy while the bottom keeps the
				// selected alpha, so the quad fades vertically and shows the alpha against the
				// backing.
				Colour colour = m_bAlphaGradient ? new Colour(Colour.red, Colour.green, Colour.blue, 255) : Colour;
				DrawQuad(null, colour, Colour, 0.0f, 0.0f, 1.0f, 1.0f, _rect);
			}

			// Raised after both quads so listeners paint over the swatch.
			OnRenderTopLayer.Throw(_delta, _rect);
		}

		/// <summary>
		/// Builds two triangles covering the rect; top vertices take _colourTop and bottom vertices
		/// _colourBottom, giving a vertical colour blend.
		/// </summary>
		private void DrawQuad(Graphics.TextureRef _texture, Colour _colourTop, Colour _colourBottom, float u0, float v0, float u1, float v1, rect _area)
		{
			var pB = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6, "ColourSelected").SetTexture1(_texture);
			pB.AddXYCUV(_area.left, _area.top, _colourTop, u0, v0);
			pB.AddXYCUV(_area.right, _area.top, _colourTop, u1, v0);
			pB.AddXYCUV(_area.right, _area.bottom, _colourBottom, u1, v1);
			pB.AddXYCUV(_area.right, _area.bottom, _colourBottom, u1, v1);
			pB.AddXYCUV(_area.left, _area.bottom, _colourBottom, u0, v1);
			pB.AddXYCUV(_area.left, _area.top, _colourTop, u0, v0);
			pB.End(true);
		}

		public void SetSelectedColour(Colour _colour)
		{
			Colour = _colour;
			RequireRender = true;
		}

		public Colour GetCurrentColour()
		{
			// Hands back a new Colour built from the stored one rather than the field itself.
			return new Colour(Colour);
		}
	}
}
