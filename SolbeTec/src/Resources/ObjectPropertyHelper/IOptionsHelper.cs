/*
 * Helper that is set up with a window interface, a root gadget and an object property, then
 * updated.
 */
using SolbeTec.GUI;


namespace SolbeTec.Resources.ObjectPropertyHelper
{
    public interface IOptionsHelper
    {
        void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty _property);
        void Update();
    }
}
