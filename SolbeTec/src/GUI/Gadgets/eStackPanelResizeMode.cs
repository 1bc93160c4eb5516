/*
 * Resize choices; None is zero, so an unset field reads as None.
 */
namespace SolbeTec.GUI.Gadgets
{
    public enum eStackPanelResizeMode
    {
        None,
        ResizeAll,
        ResizeWidth,
        ResizeHeight
    }
}
