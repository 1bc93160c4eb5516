/*
 * Contract for filling a destination Bitmap32 from a source Bitmap32.
 */
namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Data
{
    interface IInterpolator
    {
        void Apply(Bitmap32 _srcBitmap, Bitmap32 _destBitmap);
    }
}
