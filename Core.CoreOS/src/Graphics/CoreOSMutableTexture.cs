/*
 * Adds pixel writes to a texture, sending uint or byte data to the renderer only after its checks
 * pass; writes that fail a check are skipped without any signal.
 */
using System.Runtime.CompilerServices;
using Core.CoreOS.Graphics.NativeHandles;
using FNA3D;

namespace Core.CoreOS.Graphics
{
    public class CoreOSMutableTexture : CoreOSBaseTexture
    {
        internal CoreOSMutableTexture(BasicTextureHandles handles) : base(handles) {}

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetTextureData2D(int _x, int _y, int _w, int _h, int _level, uint[] _uintData)
        {
            // Unlike reads, minwh of 1 rejects zero-width or zero-height rectangles, and null data
            // is rejected too.
            if (_uintData != null && this.RectangleLiesWithinTexture(_x, _y, _w, _h, 1))
            {
                Renderer.UncheckedSetTextureData2D(m_Handles.RendererHandle, m_Handles.TextureHandle, _x, _y, _w, _h, _level, _uintData);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetWholeTextureData2D(int _level, uint[] _uintData)
        {
            // A whole-texture write needs exactly one uint per pixel: a 16 by 8 texture needs an
            // array of length 128, and a zero area skips the call.
            int area = Width * Height;

            if (area > 0 && _uintData != null && _uintData.Length == area)
            {
                Renderer.UncheckedSetTextureData2D(m_Handles.RendererHandle, m_Handles.TextureHandle, 0, 0, Width, Height, _level, _uintData);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetTextureData2D(int _x, int _y, int _w, int _h, int _level, byte[] _argbData)
        {
            if (_argbData != null && this.RectangleLiesWithinTexture(_x, _y, _w, _h, 1))
            {
                Renderer.UncheckedSetTextureData2D(m_Handles.RendererHandle, m_Handles.TextureHandle, _x, _y, _w, _h, _level, _argbData);
            }
        }
    }
}
