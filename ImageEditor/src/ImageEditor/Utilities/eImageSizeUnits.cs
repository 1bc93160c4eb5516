/*
 * Lists the units an image size can be given in: pixels or percent.
 */
namespace SolbeTec.Plugins.ImageEditor.Utilities;

internal enum eImageSizeUnits
{
    Pixel,
    Percent,
}
