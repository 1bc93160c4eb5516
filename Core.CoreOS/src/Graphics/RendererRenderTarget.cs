using System;

namespace Core.CoreOS.Graphics
{
	#region Structures

	// Public render target structure
	public struct RendererRenderTarget
	{
		/// <summary>
		/// Value type: copies share the same native handles below, so releasing through one affects
		/// every copy.
		/// </summary>
		public int width;
		public int height;
		public int level;
		public int multiSampleCount;

		// The texture for the render target
		public IntPtr texture;

		// The colour buffer for the render target
		public IntPtr colourBuffer;

		// Handle to the window for which the render target is a backbuffer
		public IntPtr Window;

		// Handle to the renderer (internal)
		public IntPtr Renderer;
	}

	#endregion
}
