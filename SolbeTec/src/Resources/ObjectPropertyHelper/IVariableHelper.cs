/*
 * Helper that is set up for a base object property, can apply or revoke a GMOverriddenProperty,
 * exposes a value gadget and is destroyed.
 */
using SolbeTec.GUI;

namespace SolbeTec.Resources.ObjectPropertyHelper
{
    public interface IVariableHelper
    {
        void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty _base);
        void Destroy();
        void Override(GMOverriddenProperty _override);
        void Revoke();

        GUIBase ValueGadget { get; }
    }
}
