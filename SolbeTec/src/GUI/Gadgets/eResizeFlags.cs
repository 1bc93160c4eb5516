/*
 * Edge flags on a uint that combine by bit; for example Left | Top gives 1 + 4 = 5.
 */
namespace SolbeTec.GUI.Gadgets
{
    [System.Flags]
    public enum eResizeFlags : uint
    {
        None = 0,
        Left = 1 << 0,
        Right = 1 << 1,
        Top = 1 << 2,
        Bottom = 1 << 3,
    }
}
