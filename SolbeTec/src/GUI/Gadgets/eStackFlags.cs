/*
 * Stack options, one bit each, that combine freely; Wrap | IgnoreViewCheck gives 1 + 16 = 17.
 */
namespace SolbeTec.GUI.Gadgets
{
    [System.Flags]
    public enum eStackFlags : uint
    {
        None = 0,
        Wrap = 1 << 0,
        FullSizeInternalPanel = 1 << 1,
        HeightIncreaseOnly = 1 << 2,
        WidthIncreaseOnly = 1 << 3,
        IgnoreViewCheck = 1 << 4,
    }
}
