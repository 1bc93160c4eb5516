using System.Runtime.InteropServices;

namespace SolbeTec
{
	/// <summary>
	/// One pixel of a sprite image as it lies in memory: red, green, blue and alpha bytes in
	/// that order (a uint of the image data read through a pointer).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SprPix
	{
		public byte r;
		public byte g;
		public byte b;
		public byte a;
	}
}
