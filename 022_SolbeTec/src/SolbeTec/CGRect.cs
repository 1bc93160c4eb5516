/*
 * Plain rectangle value holding an origin and a size as NSFloat fields.
 */
using Core.CoreOS.System.MacOS;

namespace SolbeTec
{
    public struct CGRect
    {
        public NSFloat X;
        public NSFloat Y;
        public NSFloat Width;
        public NSFloat Height;
    }
}
