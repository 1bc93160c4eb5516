/*
 * Named colours built from packed unsigned integers. The fields are public and not readonly, so
 * any code can replace them.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.Sequences
{
    public static class ChannelColours
    {
        public static Colour Blue = new Colour(4290799884u);
        public static Colour Brown = new Colour(4278209430u);
        public static Colour Cyan = new Colour(4294967040u);
        public static Colour Gold = new Colour(4278245375u);
        public static Colour Lime = new Colour(4278255360u);
        public static Colour Magenta = new Colour(4294902015u);
        public static Colour Red = new Colour(4281083598u);
    }
}
