/*
 * A palette swatch gadget that draws itself each render. It draws a white frame over the whole
 * rectangle, then a fill region in the cell's colour, then an optional white highlight. The fill
 * and highlight styles give their own offsets and sizes inside the cell.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
    public class ColourPaletteCell : GUIBase
    {
        public Colour Colour
        {
            get; set;
        }

        public GUIStyle Highlight
        {
            get; set;
        }

        [CSSFlags(eCSSFlags.StyleNameRecurse)]
        private GUIStyle FillRegion
        {
            get; set;
        }

        public ColourPaletteCell(Colour _col, string _type = "colourPaletteCell")
            : base(_type)
        {
            Colour = _col;

            OnRender.DoEveryTime(RenderEvent);

            FillRegion = new GUIStyle();
            FillRegion.StyleName = "colour_palette_fill";
            StyleName = "colour_palette_frame";
        }

        public override void Destroy()
        {
            // FillRegion is created and owned by this cell, so it is destroyed here before the
            // base. Highlight is assigned from outside and is left alone.
            FillRegion.Destroy();

            base.Destroy();
        }

        private void DrawChildElement(GUIStyle _child, rect _rect, Colour _col)
        {
            // The child style's position and size are converted to pixels relative to this gadget
            // and then offset from the render rectangle's origin.
            float left = _child.Left.ToPixels(this);
            float top = _child.Top.ToPixels(this);
            float width = _child.Width.ToPixels(this);
            float height = _child.Height.ToPixels(this);

            _child.Frame.RenderFrame(_rect.x + left, _rect.y + top, width, height, _col, DPIPixelToScreenConversion);
        }

        public void RenderEvent(TimeSpan _delta, rect _rect)
        {
            // The frame goes first so that the fill and highlight drawn after it appear on top.
            Frame.RenderFrame(_rect.x, _rect.y, _rect.w, _rect.h, Colour.White, DPIPixelToScreenConversion);

            DrawChildElement(FillRegion, _rect, Colour);

            if (Highlight != null)
            {
                DrawChildElement(Highlight, _rect, Colour.White);
            }
        }
    }
}
