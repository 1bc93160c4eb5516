/*
 * Declares a preferences type for plugins that has no members.
 */
namespace SolbeTec.Plugins
{
    public class PluginPreferences
    {
    }
}
