/*
 * Enums for gadget behaviour: pan and zoom animation, pan targets, zoom curves, button and cut-out
 * modes, docking, dragging, drop position, grid layout and resizing, image drawing and numeric
 * input. Only eButtonFlags, eDragFlags and eImageFlags carry the Flags attribute.
 */
namespace SolbeTec.GUI.Gadgets
{
    internal enum Anim : int
    {
        Zoom = 0,
        Pan = 1,
        PanZoom = 2,
    }

    /// <summary>
    /// Laid out as a 3×3 grid in row-major order, so value = row * 3 + column; MiddleRight is 1 * 3
    /// + 2 = 5.
    /// </summary>
    public enum PanDestination : int
    {
        TopLeft = 0,
        TopCenter = 1,
        TopRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        BottomLeft = 6,
        BottomCenter = 7,
        BottomRight = 8,
    }

    public enum ZoomFunction : int
    {
        Linear = 0,
        Exponential = 1,
        Quadratic = 2,
        Cubic = 3,
        Incremental = 4,
    }

    [System.Flags]
    public enum eButtonFlags : int
    {
        None = 0,
        ToggleButton = 1,
    }

    public enum eCutOutMode : uint
    {
        None = 0,
        Label = 1,
        Icon = 2,
        LabelAndIconSeparate = 3,
        LabelAndIconEncompassing = 4,
    }

    public enum eDockContainerType : int
    {
        /// <summary>
        /// eNone is -1, which lies outside the 0 to 3 range of the real container types.
        /// </summary>
        eNone = -1,
        eLeft = 0,
        eRight = 1,
        eBottom = 2,
        eFloating = 3,
    }

    public enum eDockOrientation : int
    {
        Vertical = 0,
        Horizontal = 1,
    }

    public enum eDockSplitterAnchor : int
    {
        First = 0,
        Last = 1,
    }

    public enum eDockState : int
    {
        Hidden = 0,
        Collapsed = 1,
        Expanded = 2,
    }

    [System.Flags]
    public enum eDragFlags : int
    {
        /// <summary>
        /// eDrag_Horizontal | eDrag_Vertical gives 3, which allows both axes.
        /// </summary>
        eDrag_None = 0,
        eDrag_Horizontal = 1,
        eDrag_Vertical = 2,
    }

    /// <summary>
    /// The sign gives the position relative to the target: -1 above, 0 into, 1 below.
    /// </summary>
    public enum eDropLocation : int
    {
        Above = -1,
        Into = 0,
        Below = 1,
    }

    public enum eGridLayoutMode : int
    {
        Auto = 0,
        Pixel = 1,
        Percentage = 2,
        RemainderProportion = 3,
        DpiPixel = 4,
    }

    public enum eGridResizeMode : int
    {
        None = 0,
        ResizeLast = 1,
        ResizeGrid = 2,
        ResizeGridHeight = 3,
        ResizeGridWidth = 4,
    }

    /// <summary>
    /// ResizeBoth is 3, which equals ResizeFirst | ResizeLast by value, although the enum has no
    /// Flags attribute.
    /// </summary>
    public enum eGridSplitterFlags : int
    {
        None = 0,
        ResizeFirst = 1,
        ResizeLast = 2,
        ResizeBoth = 3,
    }

    /// <summary>
    /// Stored as long; each member is one bit, from 1 up to 256, so the options combine.
    /// </summary>
    [System.Flags]
    public enum eImageFlags : long
    {
        None = 0,
        Stretch = 1,
        Centre = 2,
        KeepAspectRatio = 4,
        TileVertically = 8,
        TileHorizontally = 16,
        Resize = 32,
        Clamp = 64,
        Downscale = 128,
        OnlyStretchVertically = 256,
    }

    public enum eNumericInputType : int
    {
        Integer = 0,
        Real = 1,
        Hex = 2,
        Expression = 3,
        Timestamp = 4,
    }
}
