/*
 * GUI enums for flow direction, alignment, areas, directions, edges, measurement, inspector state
 * and input flags, along with constant sets that reuse the eGUIEdge, eGUIArea and eGUIDirection
 * values. Each Total member equals the count of the members before it. The Flags enums use
 * single-bit members so they can be combined with |.
 */
namespace SolbeTec.GUI
{
    /// <summary>
    /// The values are +1 and -1, so a cast to short gives a step along the flow; from index 3,
    /// Previous leads to 2.
    /// </summary>
    public enum eFlowDirection : short
    {
        Next = 1,
        Previous = -1,
    }

    [System.Flags]
    public enum eGUIAlignmentFlags : byte
    {
        None = 0,
        ScaleToFit = 1,
        OffsetByMargin = 2,
        AlignWithOppositeEdge = 4,
    }

    public enum eGUIArea : int
    {
        Margin = 0,
        Content = 1,
        Clip = 2,
        /// <summary>
        /// Total is 3, the number of areas Margin, Content and Clip.
        /// </summary>
        Total = 3,
    }

    public enum eGUIDirection : uint
    {
        Vertical = 0,
        Horizontal = 1,
        Total = 2,
    }

    public enum eGUIEdge : int
    {
        Left = 0,
        Top = 1,
        Right = 2,
        Bottom = 3,
        Total = 4,
    }

    /// <summary>
    /// Stored as long; each member doubles the one before it, from 1 up to 1024.
    /// </summary>
    [System.Flags]
    public enum eGUIFlags : long
    {
        None = 0,
        HandleMouseEvents = 1,
        AllowRender = 2,
        AllowClientRenderEvent = 4,
        ForcePostRender = 8,
        BlockApplyToBoundProperty = 16,
        NoBoundUndoAction = 32,
        AllowLaptopCompatibilityLock = 64,
        AllowInspectableBinding = 128,
        NoClipping = 256,
        IgnoreViewCheck = 512,
        AffectParentLayout = 1024,
    }

    public enum eGUIMeasurementMode : int
    {
        Pixel = 1,
        Percentage = 2,
        DpiPixel = 3,
    }

    public enum eInspectorCoalesceState : int
    {
        Error = -1,
        Identical = 0,
        Differing = 1,
        Disallowed = 2,
    }

    public enum eSnappableWidgetOrientation : int
    {
        Unplaced = -1,
        Floating = 0,
        Top = 1,
        Right = 2,
        Bottom = 3,
        Left = 4,
    }

    [System.Flags]
    public enum eSystemFlags : long
    {
        None = 0,
        Mouse_Left = 1,
        Mouse_Right = 2,
        Mouse_Middle = 4,
        /// <summary>
        /// 7 is Mouse_Left | Mouse_Right | Mouse_Middle (1 + 2 + 4).
        /// </summary>
        All_Buttons = 7,
        /// <summary>
        /// -8 is ~7 in two's complement, so flags &amp; All_Buttons_MASK clears the three button
        /// bits and keeps the rest; MouseIn | Mouse_Left (9) &amp; -8 gives 8.
        /// </summary>
        All_Buttons_MASK = -8,
        /// <summary>
        /// MouseIn, DragIn and PickWhipIn start above the three button bits, so they never overlap
        /// them.
        /// </summary>
        MouseIn = 8,
        DragIn = 16,
        PickWhipIn = 32,
    }
}

namespace SolbeTec.GUI
{
    /// <summary>
    /// Indices into a gadget's anchor arrays (Content, MinContent, MaxContent), as eGUIEdge.
    /// </summary>
    public static class eGUIAnchor
    {
        /// <summary>
        /// Cast from eGUIEdge, so Left is 0 and Bottom is 3, and these constants index arrays
        /// without a further cast.
        /// </summary>
        public const int Left = (int)eGUIEdge.Left;
        public const int Top = (int)eGUIEdge.Top;
        public const int Right = (int)eGUIEdge.Right;
        public const int Bottom = (int)eGUIEdge.Bottom;
    }
}

namespace SolbeTec.GUI
{
    /// <summary>
    /// The edges of a gadget's inner border (its clip insets), in the order of eGUIEdge.
    /// </summary>
    public enum eInnerBorder : int
    {
        Left = eGUIEdge.Left,
        Top = eGUIEdge.Top,
        Right = eGUIEdge.Right,
        Bottom = eGUIEdge.Bottom,
    }
}

namespace SolbeTec.GUI.Renderer
{
    /// <summary>
    /// The layout's relative areas by index, as eGUIArea.
    /// </summary>
    public enum eAreaOffsets : int
    {
        /// <summary>
        /// Matches eGUIArea by value but leaves out Total.
        /// </summary>
        MarginArea = eGUIArea.Margin,
        ContentArea = eGUIArea.Content,
        ClipArea = eGUIArea.Clip,
    }

    /// <summary>
    /// Scroll bar directions by index, as eGUIDirection.
    /// </summary>
    public enum Direction : uint
    {
        /// <summary>
        /// Declared as uint, the same underlying type as eGUIDirection, so the values match without
        /// conversion.
        /// </summary>
        Vertical = eGUIDirection.Vertical,
        Horizontal = eGUIDirection.Horizontal,
    }
}
