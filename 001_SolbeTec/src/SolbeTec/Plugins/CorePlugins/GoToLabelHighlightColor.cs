/*
 * Declares a GUI style registered under the style name item_highlight_color; it sets only that
 * name.
 */
namespace SolbeTec.Plugins.CorePlugins
{
    //=========================================================================================================
    internal class GoToLabelHighlightColor : GUI.Styles.GUIStyle
    {
        public GoToLabelHighlightColor()
        {
            StyleName = "item_highlight_color";
        }
    }
}
