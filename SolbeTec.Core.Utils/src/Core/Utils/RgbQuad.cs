/*
 * Four bytes in the order blue, green, red, then a reserved byte.
 */
namespace SolbeTec.Core.Utils
{
    public struct RgbQuad
    {
        public byte blue;
        public byte green;
        public byte red;
        public byte reserved;
    }
}
