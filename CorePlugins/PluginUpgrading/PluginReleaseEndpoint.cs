/*
 * Defines the base for sources of plugin releases: each subclass supplies a name, a priority and a
 * cache location, and implements registering bundles, fetching the latest or every release, and
 * downloading one. Endpoints sort by priority alone but are equal only when both name and priority
 * match, so ordering and duplicate checks use different keys.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CorePlugins.PluginUpgrading
{
    /// <summary>
    /// Abstract base class for querying release data.
    /// </summary>
    public abstract class PluginReleaseEndpoint : IEquatable<PluginReleaseEndpoint>, IComparable<PluginReleaseEndpoint>
    {
        protected PluginReleaseEndpoint() { }

        public class EndpointData
        {
            public GMPluginBundle PluginBundle { get; set; }
            [JsonPropertyName("endpoint_name")]
            public string Name { get; set; }
        }

        public abstract string Name { get; }

        public abstract uint Priority { get; set; }

        /// <summary>
        /// Starts empty for each instance, and the base class itself never adds to it.
        /// </summary>
        internal List<EndpointData> UpgradeableBundles { get; } = new();

        public abstract string CacheLocation { get; init; }

        // Upgrade Manager only. Checking for upgrades should be done through the plugin singleton interface.
        internal abstract bool AddUpgradeableBundle(GMPluginBundle bundle, JsonObject jObject);

        internal abstract Task<PluginRelease?> GetLatestRelease(GMPluginBundle bundle);

        internal abstract Task<List<PluginRelease>?> ListReleases(GMPluginBundle bundle);

        internal abstract Task<String> DownloadRelease(String url, String name);

        public int CompareTo(PluginReleaseEndpoint? other)
        {
            // A null other sorts first, so this endpoint compares as greater.
            if (other == null) { return 1; }
            return this.Priority.CompareTo(other.Priority);
        }

        public bool Equals(PluginReleaseEndpoint? other)
        {
            if (other == null) { return false; }
            if (string.Equals(this.Name, other.Name) && this.Priority.Equals(other.Priority)) { return true; }
            return false;
        }

        public override bool Equals(object? obj)
        {
            var other = obj as PluginReleaseEndpoint;
            if (other == null) { return false; }
            return this.Equals(other);
        }

        public override int GetHashCode()
        {
            // Endpoints that are equal by Equals give equal hashes; any endpoint with priority 0
            // hashes to 0, whatever its name.
            return this.Name.GetHashCode() * Priority.GetHashCode();
        }
    }
}
