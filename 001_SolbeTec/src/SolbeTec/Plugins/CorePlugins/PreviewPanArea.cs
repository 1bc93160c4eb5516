/*
 * A pan area for previews that fits and centres on its assigned texture, and falls back to the
 * base PanArea behaviour when no texture is set.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;

namespace SolbeTec.Plugins.CorePlugins
{
    public class PreviewPanArea : PanArea
    {
        public SolbeTec.Graphics.TextureRef Texture { get; set; }

        protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
        {
            if (Texture == null)
            {
                base.GetCentreFitArea(out _width, out _height, out _centreX, out _centreY);
                return;
            }

            // With a texture, the fit area is the texture's own size centred on its midpoint. For
            // example, 256 by 128 gives a centre of (128, 64).
            _width = Texture.width;
            _height = Texture.height;
            _centreX = _width * 0.5f;
            _centreY = _height * 0.5f;
        }
    }
}
