/*
 * Four stacking directions stored as a uint; TopToBottom is zero, the default value.
 */
namespace SolbeTec.GUI.Gadgets
{
    public enum eStackOrder : uint
    {
        TopToBottom,
        BottomToTop,
        LeftToRight,
        RightToLeft
    }
}
