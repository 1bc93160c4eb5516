/*
 * Fixed channel colours, shared as plain static fields, so any assignment changes the colour that
 * every later reader sees.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.Sequences
{
	public static class ChannelColours
	{
		public static Colour Blue = new Colour(4290799884u); // 0xFFC0690C;
		public static Colour Brown = new Colour(4278209430u); // 0xFF004B96;
		public static Colour Cyan = new Colour(4294967040u); // 0xFFFFFF00;
		public static Colour Gold = new Colour(4278245375u); // 0xFF00D7FF;
		public static Colour Lime = new Colour(4278255360u); // 0xFF00FF00;
		public static Colour Magenta = new Colour(4294902015u); // 0xFFFF00FF;
		public static Colour Red = new Colour(4281083598u); // 0xFF2C26CE;
	}
}
