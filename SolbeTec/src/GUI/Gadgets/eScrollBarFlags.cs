/*
 * Scroll bar options, one bit each, that combine freely; Required | ButtonMin | ButtonMax gives 8
 * + 16 + 32 = 56.
 */
namespace SolbeTec.GUI.Gadgets
{
    [System.Flags]
    public enum eScrollBarFlags : uint
    {
        None = 0,
        AdjustForOpposingBar = 1 << 0,
        MaintainScrollValue = 1 << 1,
        DontActivateDuringMinimise = 1 << 2,
        Required = 1 << 3,
        ButtonMin = 1 << 4,
        ButtonMax = 1 << 5,
    }
}
