namespace Core.CoreOS.Graphics
{
	#region Enumerations

	// Renderer render states
	public enum RendererBlend
	{
		/// <summary>
		/// Members take implicit values from 0 in order, so inserting or reordering shifts every
		/// later value.
		/// </summary>
		Zero,
		One,
		SrcColour,
		InvSrcColour,
		SrcAlpha,
		InvSrcAlpha,
		DestAlpha,
		InvDestAlpha,
		DestColour,
		InvDestColour,
		SrcAlphaSat,
		BlendFactor,
		InvBlendFactor,
	}

	// Renderer texture modes
	public enum RendererTextureMode {
		Wrap,
		Clamp,
		Mirror,
	}

	// Renderer depth buffer formats
	public enum RendererDepthFormat {
		None,
		D16,
		D24,
		D24S8
	}

	// Renderer vertex buffer usage types
	public enum RendererVBufferUsage {
		None,
		WriteOnly
	}

	// Renderer vertex buffer data locking modes
	public enum RendererVBufferData {
		None,
		Discarded,
		NoOverwrite,
	}

	// Primitive drawing types
	public enum RendererPrimType {
		TriList,
		TriStrip,
		LineList,
		LineStrip,
		PointList
	}

	// Backbuffer clear flags
	public enum RendererClearFlags
	{
		/// <summary>
		/// Powers of two combined with OR, so colour and depth give 3. Without [Flags], ToString
		/// prints a combination as a number.
		/// </summary>
		RendererClearColour = 1,
		RendererClearDepth = 2,
		RendererClearStencil = 4
	}

	public enum WindowState {
		Normal,
		Minimized,
		Maximized,
		Fullscreen,
	}

	#endregion
}
