/*
 * Plain point and size structs whose fields use the NSFloat type.
 */
namespace Core.CoreOS.System.MacOS
{
    public struct NSPoint
    {
        public NSFloat X;
        public NSFloat Y;
    }

    public struct NSSize
    {
        public NSFloat Width;
        public NSFloat Height;
    }
}
