/*
 * Explicit values fix each category's number even if members are reordered.
 */
namespace CorePlugins
{
	public enum ePluginType
    {
        Editor = 0,
        Resource = 1,
        System = 2,
        Language = 3,
        Unknown = 4,
        Hotkey = 5,
        Gui = 6
    }
}
