/*
 * Wraps a renderer's handle pair for one texture. Reads of its pixels are checked against the
 * stored Width and Height before the unchecked renderer read is called. Subclasses reuse the same
 * check for writes. They also share the static weak-reference handle manager, whose garbage
 * handles the static release method frees.
 */
using System.Runtime.CompilerServices;
using Core.CoreOS.Graphics.NativeHandles;
using Core.CoreOS.Library;
using FNA3D;

namespace Core.CoreOS.Graphics
{
    public abstract class CoreOSBaseTexture
    {
        protected static WeakRefHandleManager s_apiHandleManager = new WeakRefHandleManager("GPU API");

        protected int Width;
        protected int Height;

        internal BasicTextureHandles m_Handles;

        internal CoreOSBaseTexture(BasicTextureHandles handles)
        {
            m_Handles = handles;
        }

        protected static bool DimensionsAreValidForCreate(int width, int height)
        {
            return width >= 0 && height >= 0;
        }

        /// <summary>
        /// Rejects negative origins, sizes below minwh and any rectangle whose far edge passes the
        /// stored size; with Width 64, x 60 and w 4 pass because 64 is not greater than 64, while w
        /// 5 fails.
        /// </summary>
        protected bool RectangleLiesWithinTexture(int x, int y, int w, int h, int minwh)
        {
            if (x < 0 || y < 0 || w < minwh || h < minwh || (x + w) > Width || (y + h) > Height)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Returns null when out of bounds, an empty array for an in-bounds zero-width or
        /// zero-height rectangle (minwh 0 allows it), else the renderer's pixels.
        /// </summary>
        public uint[] GetTextureData2D(int _x, int _y, int _w, int _h, int _level)
        {
            if (this.RectangleLiesWithinTexture(_x, _y, _w, _h, 0))
            {
                if (_w == 0 || _h == 0)
                {
                    return new uint[0];
                }
                else
                {
                    return Renderer.UncheckedGetTextureData2D(m_Handles.RendererHandle, m_Handles.TextureHandle, _x, _y, _w, _h, _level);
                }
            }
            else
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SelectAndSetSampler(int _index, ref FNA3D.FNA3D.FNA3D_SamplerState _sampler)
        {
            FNA3D.FNA3D.FNA3D_VerifySampler(m_Handles.RendererHandle, _index, m_Handles.TextureHandle, ref _sampler);
        }

        public static void ReleaseGarbageHandles()
        {
            s_apiHandleManager.ReleaseGarbageHandles();
        }
    }
}
