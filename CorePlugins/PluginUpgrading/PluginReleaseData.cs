/*
 * Holds a release's version string and URL as two plain settable strings.
 */
namespace CorePlugins.PluginUpgrading
{
    internal class PluginReleaseData
    {
        public string ReleaseString { get; set; }
        public string ReleaseURL { get; set; }
    }
}
