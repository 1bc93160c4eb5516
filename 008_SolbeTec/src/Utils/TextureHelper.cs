using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Utils
{
    /// <summary>
    /// Texture limits the editors check against: the largest texture the renderer takes, and
    /// the message shown when an image is bigger than that.
    /// </summary>
    public static partial class TextureHelper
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
    }
}
