using System.Runtime.InteropServices;

namespace SolbeTec
{
	/// <summary>
	/// One pixel of sprite image data as it lies in memory: red, green, blue and alpha bytes, so a
	/// uint pixel buffer can be read and written channel by channel.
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
