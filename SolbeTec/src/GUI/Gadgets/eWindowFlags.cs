/*
 * Window options packed into a long, one bit each from bit 0 to bit 26, combined with | and tested
 * with HasFlag or a mask to choose which frame parts and behaviours a window gets.
 */
namespace SolbeTec.GUI.Gadgets
{
    [System.Flags]
    public enum eWindowFlags : long
    {
        /// <summary>
        /// HasFlag(None) returns true for any value, so test for no options with == None.
        /// </summary>
        None = 0,
        Borderless = 1 << 0,
        CloseButton = 1 << 1,
        MinimizeButton = 1 << 2,
        MaximizeButton = 1 << 3,
        ResizeLeft = 1 << 4,
        ResizeRight = 1 << 5,
        ResizeTop = 1 << 6,
        ResizeBottom = 1 << 7,
        /// <summary>
        /// All four edge bits, 0xF0 = 240; a HasFlag test for it needs all four set.
        /// </summary>
        ResizeButton = ResizeLeft | ResizeRight | ResizeTop | ResizeBottom,
        /// <summary>
        /// Bits 4 to 7 hold the resize edges, so ScrollBars follows at 1 &lt;&lt; 8 = 256.
        /// </summary>
        ScrollBars = 1 << 8,
        StatusBar = 1 << 9,
        DragDisabled = 1 << 10,
        DockingDisabled = 1 << 11,
        DesktopTransferDisabled = 1 << 12,
        AutoSizeWidth = 1 << 13,
        AutoSizeHeight = 1 << 14,
        Bookmark = 1 << 15,
        AllowFlowEscapeWindow = 1 << 16,
        IgnoreLayoutSerialization = 1 << 17,
        DropShadow = 1 << 18,
        ModalSibling = 1 << 19,
        AutoClose = 1 << 20,
        AcceptsFocus = 1 << 21,
        Splittable = 1 << 22,
        CantTile = 1 << 23,
        HideOnClose = 1 << 24,
        HideOnInactive = 1 << 25,
        /// <summary>
        /// Highest bit in use: 1 &lt;&lt; 26 = 67108864.
        /// </summary>
        StayOnTop = 1 << 26,
        /// <summary>
        /// Default = 2 + 4 + 240 + 32768 = 33014; MaximizeButton is not included.
        /// </summary>
        Default = CloseButton | MinimizeButton | ResizeButton | Bookmark,
    }
}
