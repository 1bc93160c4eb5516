/*
 * Extension helpers for eMarginPadding edges. They answer whether an edge is a margin, which
 * resize flag matches it, which flex property name it has, and which edge lies opposite. A margin
 * and a padding on the same side share the same resize flag. Values outside the eight named edges
 * give None, null and MarginLeft.
 */
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.RoomEditor
{
    public static class eMarginPaddingExtMethod
    {
        /// <summary>
        /// True for any underlying value of 3 or less, so it separates margins from paddings only
        /// while the margin members hold the lowest values.
        /// </summary>
        public static bool IsMargin(this eMarginPadding mp) => (int)mp <= 3;

        /// <summary>
        /// Maps an edge to the side it resizes, whether it is a margin or a padding.
        /// </summary>
        public static eResizeFlags ResizeFlag(this eMarginPadding mp)
        {
            switch (mp)
            {
                case eMarginPadding.MarginLeft:
                case eMarginPadding.PaddingLeft:
                    return eResizeFlags.Left;

                case eMarginPadding.MarginRight:
                case eMarginPadding.PaddingRight:
                    return eResizeFlags.Right;

                case eMarginPadding.MarginTop:
                case eMarginPadding.PaddingTop:
                    return eResizeFlags.Top;

                case eMarginPadding.MarginBottom:
                case eMarginPadding.PaddingBottom:
                    return eResizeFlags.Bottom;
            }
            return eResizeFlags.None;
        }

        /// <summary>
        /// Returns the camelCase property name for each of the eight edges, and null for any other
        /// value.
        /// </summary>
        public static string FlexPropertyName(this eMarginPadding mp)
        {
            switch (mp)
            {
                case eMarginPadding.MarginLeft:
                    return "marginLeft";
                case eMarginPadding.MarginRight:
                    return "marginRight";
                case eMarginPadding.MarginTop:
                    return "marginTop";
                case eMarginPadding.MarginBottom:
                    return "marginBottom";
                case eMarginPadding.PaddingLeft:
                    return "paddingLeft";
                case eMarginPadding.PaddingRight:
                    return "paddingRight";
                case eMarginPadding.PaddingTop:
                    return "paddingTop";
                case eMarginPadding.PaddingBottom:
                    return "paddingBottom";
                default:
                    return null;
            };
        }

        /// <summary>
        /// Mirrors left with right and top with bottom, keeping the margin or padding kind.
        /// </summary>
        public static eMarginPadding GetOppositeEdge(this eMarginPadding mp)
        {
            switch (mp)
            {
                case eMarginPadding.MarginLeft:
                    return eMarginPadding.MarginRight;
                case eMarginPadding.MarginRight:
                    return eMarginPadding.MarginLeft;
                case eMarginPadding.MarginTop:
                    return eMarginPadding.MarginBottom;
                case eMarginPadding.MarginBottom:
                    return eMarginPadding.MarginTop;
                case eMarginPadding.PaddingLeft:
                    return eMarginPadding.PaddingRight;
                case eMarginPadding.PaddingRight:
                    return eMarginPadding.PaddingLeft;
                case eMarginPadding.PaddingTop:
                    return eMarginPadding.PaddingBottom;
                case eMarginPadding.PaddingBottom:
                    return eMarginPadding.PaddingTop;
                default:
                    return eMarginPadding.MarginLeft;
            };
        }
    }
}
