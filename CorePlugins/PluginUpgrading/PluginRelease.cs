/*
 * Describes one published release: its version number, the URL to fetch it from and the endpoint
 * that reported it.
 */
using System.Text.Json.Serialization;

namespace CorePlugins.PluginUpgrading
{
    public class PluginRelease
    {
        public GMPluginBundleVersion ReleaseNumber { get; init; }

        public string Url { get; init; }

        public PluginReleaseEndpoint Endpoint { get; init; }
    }
}
