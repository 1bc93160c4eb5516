/*
 * Keeps one process-wide list of release endpoints, exposed to callers only as a read-only view;
 * adding skips an endpoint already present and removing drops a matching one.
 */
using System.ComponentModel.Design;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CorePlugins.PluginUpgrading
{
    public static class PluginReleaseEndpointManager
    {
        private readonly static List<PluginReleaseEndpoint> m_releaseEndpoints = new();

        public static IReadOnlyList<PluginReleaseEndpoint> ReleaseEndpoints { get => m_releaseEndpoints; }

        public static void AddReleaseEndpoint(PluginReleaseEndpoint endpoint)
        {
            if (endpoint == null) { throw new ArgumentNullException(nameof(endpoint)); }
            // Contains uses the endpoint's Equals, so a second endpoint with the same name and
            // priority is ignored even if it is a different object.
            if (!m_releaseEndpoints.Contains(endpoint)) { m_releaseEndpoints.Add(endpoint); }
        }

        public static void RemoveReleaseEndpoint(PluginReleaseEndpoint endpoint)
        {
            if (endpoint == null) { throw new ArgumentNullException(nameof(endpoint)); }
            if (m_releaseEndpoints.Contains(endpoint)) { m_releaseEndpoints.Remove(endpoint); }
        }
    }
}
