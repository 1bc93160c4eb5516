/*
 * Declares an input helper for an extension option: Setup takes a window, a root gadget, the
 * option and a fromOptionWindow flag that defaults to true, alongside Destroy, Override and
 * Revoke.
 */
using SolbeTec.Resources;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
    public interface IOptionInputHelper
    {
        void Setup(IWindowInterface _interface, GUIBase _root, GMExtensionOption _option, bool fromOptionWindow = true);
        void Destroy();
        void Override();
        void Revoke();
    }
}
