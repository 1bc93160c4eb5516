namespace Core.CoreOS.System
{
	/// <summary>
	/// An image on the system clipboard: Width * Height pixels of 32-bit BGRA, or the PNG file the
	/// clipboard held.
	/// </summary>
	public class SystemClipboardBitmapInfo
	{
		public uint[] BgraData { get; init; }
		public int Width { get; init; }
		public int Height { get; init; }
		public byte[] pngBytes { get; init; }
	}
}
