/*
 * Scroll panel options stored on a long, one bit each; VerticalScroll | HorizontalScroll gives 3.
 */
namespace SolbeTec.GUI.Gadgets
{
    [System.Flags]
    public enum eScrollPanelFlags : long
    {
        None = 0,
        VerticalScroll = 1 << 0,
        HorizontalScroll = 1 << 1,
        AdjustToScrollBars = 1 << 2,
        ResizeHeight = 1 << 3,
        ResizeWidth = 1 << 4,
    }
}
