/*
 * Units for entering an image size: absolute pixels or a percentage.
 */
using System.Windows.Forms;
using SolbeTec.Localisation;
using SolbeTec.WindowsFormsAdaptor;
using SolbeTec.WindowsFormsAdaptor.Utilities;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Utilities
{
    internal enum eImageSizeUnits
    {
        Pixel,
        Percent
    }
}
