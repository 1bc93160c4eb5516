namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Image file formats TelvoTia reads and writes.
	/// </summary>
	public enum ImageFormat
	{
		NONE,
		PNG,
		/// <summary>PNG with the alpha channel dropped.</summary>
		PNG_NoAlpha,
		JPG,
		BMP,
		GIF,
		ICO,
		/// <summary>An Android adaptive icon layer: written as PNG.</summary>
		AdaptiveIcon,
	}
}

namespace SolbeTec.FileAPI
{
	/// <summary>
	/// Whether a "_strip&lt;count&gt;" file name gives a frame count the image width allows.
	/// </summary>
	public enum FrameCountResult
	{
		OK,
		InvalidImageSize,
	}
}
