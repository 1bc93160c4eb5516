/*
 * Gets and sets a bitmap image on the system clipboard.
 */
namespace Core.CoreOS.System
{
    public interface ISystemClipboard
    {
        SystemClipboardBitmapInfo GetImage();
        void SetImage(SystemClipboardBitmapInfo _bitmapInfo);
    }
}
