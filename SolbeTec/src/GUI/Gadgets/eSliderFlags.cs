/*
 * Slider options on a uint; AdjustThumbSize is the only bit, with value 1.
 */
namespace SolbeTec.GUI.Gadgets
{
    [System.Flags]
    public enum eSliderFlags : uint
    {
        None = 0,
        AdjustThumbSize = 1 << 0,
    }
}
