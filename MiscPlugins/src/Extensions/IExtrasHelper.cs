/*
 * Declares a helper whose Setup takes a window interface, root gadget and extension option, with a
 * separate Update method.
 */
using SolbeTec.Resources;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
    public interface IExtrasHelper
    {
        void Setup(IWindowInterface _interface, GUIBase _root, GMExtensionOption _option);
        void Update();
    }
}
