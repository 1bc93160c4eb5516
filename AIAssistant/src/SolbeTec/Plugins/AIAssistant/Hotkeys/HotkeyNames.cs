/*
 * Defines constant string identifiers for three hotkeys, each prefixed with "AIAssistant.".
 */
namespace SolbeTec.Plugins.AIAssistant.Hotkeys
{
    public static class HotkeyNames
    {
        public const string SearchNext = "AIAssistant.SearchNext";
        public const string SearchPrev = "AIAssistant.SearchPrev";
        public const string Open = "AIAssistant.Open";
    }
}
