using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Utils
{
    /// <summary>
    /// Texture limits the editors check against: the largest texture the renderer takes, and
    /// the message shown when an image is bigger than that.
    /// </summary>
    public static class TextureHelper
    {
        private static int ms_maxTextureSize = TelvoTia.MaxTextureSize;

        /// <summary>
        /// Reads the renderer's texture limit (no more than an image can hold).
        /// </summary>
        public static void Initialise()
        {
            ms_maxTextureSize = System.Math.Min(DesktopManager.CurrentMaxTextureSize, TelvoTia.MaxTextureSize);
        }

        public static int GetTextureMaxSize()
        {
            return ms_maxTextureSize;
        }

        /// <summary>
        /// Tells the user that the image _filename (_width x _height) is bigger than textures may be.
        /// </summary>
        public static void ShowMaxTextureSizeExceededError(int _width, int _height, string _filename)
        {
            Log.WriteLine(eLog.Warning, "Image {0} ({1}x{2}) exceeds the maximum texture size {3}", _filename, _width, _height, ms_maxTextureSize);
            MessageDialog.ShowError("TextureHelper_MaxTextureSizeExceeded", null, new[] { _filename, _width.ToString(), _height.ToString(), ms_maxTextureSize.ToString() });
        }

        /// <summary>
        /// The smallest box (inclusive edges) holding every pixel of _texture whose alpha is above
        /// _tolerance; null when none is.
        /// </summary>
        public static irect GetTextureBounds(uint _tolerance, TextureRef _texture)
        {
            uint[] pixels = _texture?.GetActualTexture().GetPixelsToArray();
            if (pixels == null) return null;
            int w = _texture.width, h = _texture.height, l = w, t = h, r = -1, b = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if ((pixels[y * w + x] >> 24) > _tolerance)
                    {
                        if (x < l) l = x;
                        if (x > r) r = x;
                        if (y < t) t = y;
                        if (y > b) b = y;
                    }
            return r < 0 ? null : new irect(l, t, r, b, false);
        }
    }
}
