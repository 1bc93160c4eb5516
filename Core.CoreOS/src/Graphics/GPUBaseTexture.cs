using System.Runtime.CompilerServices;

namespace Core.CoreOS.Graphics
{
	public abstract class GPUBaseTexture
	{
		// Internal so that derived classes in this assembly can use the native handles
		internal Graphics.NativeHandles.BasicTextureHandles m_Handles;

		// Helpers?
		// Staic method exposed via GPUBaseTexture.TryGetDetailStringForObject.. poeple outside the class will need that
		protected static Library.WeakRefHandleManager s_apiHandleManager = new Library.WeakRefHandleManager("GPU API");
		public static string TryGetDetailStringForObject(object obj)
		{
			return s_apiHandleManager.TryGetDetailStringForObject(obj);
		}

		public int Width { get; protected set; }

		public int Height { get; protected set; }

		internal GPUBaseTexture(Graphics.NativeHandles.BasicTextureHandles handles)
		{
			m_Handles = handles;
		}

		protected static bool DimensionsAreValidForCreate(int width, int height)
		{
			// NB - We don't care if someone asks for 0x0, just something that won't crash the gfx base
			return width >= 0 && height >= 0;
		}

		protected bool RectangleLiesWithinTexture(int x, int y, int w, int h, int minwh)
		{
			// NB: Intentionally returns success if asked about 'shape' with 0 width or height so as to classify 0x0 rects as 'permittable' if you think about it as a 'null' graphics op request
			if (w < minwh || h < minwh || x < 0 || y < 0 || x + w > Width || y + h > Height) {
				return false;
			}
			return true;
		}

		// Gets RGBA32 data composed of 8-Bit values for each channel (begs the question, could the system store 128-Bit values internally? Not sure)
		public uint[] GetTextureData2D(int _x, int _y, int _w, int _h, int _level)
		{
			// NB: Intentionally returns an empty array if asked about 'shape' with 0 width or height so as to classify 0x0 rects as 'permittable' if you think about it as a 'null' graphics op request
			if (RectangleLiesWithinTexture(_x, _y, _w, _h, 0)) {
				if (_w == 0 || _h == 0) {
					// Empty rectangles return an empty array without a driver call, while
					// out-of-range ones return null, so callers can tell the two apart.
					return new uint[0];
				}
				return Graphics.Renderer.UncheckedGetTextureData2D(m_Handles.RendererHandle, m_Handles.TextureHandle, _x, _y, _w, _h, _level);
			}
			return null;
		}

		// Choose a texture slot for an image by texture2D handle (custom texture code doesn't need this to be exposed)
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
