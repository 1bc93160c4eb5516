/*
 * Turns one bundle's parsed JSON metadata into an object whose properties are fixed at
 * construction. It copies the scalar values and creates a GMPlugin for each plugin entry, passing
 * this bundle in as its parent. LoadState is the one settable member, and the loading code moves
 * it between Loaded, Unloaded and Failed. Equality and hashing go by field values rather than by
 * reference.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace CorePlugins {
    public class GMPluginBundle : IEquatable<GMPluginBundle> {

        public enum eLoadState {
            WaitingToLoad,
            Loaded,
            Unloaded,
            Failed
        }

        public GMPluginBundleJSON JSON { get; init; } = null!;
        /// <summary>
        /// Starts as Unloaded; IsLoaded is true only while this is Loaded.
        /// </summary>
        public eLoadState LoadState { get; set; } = eLoadState.Unloaded;

        public string Name { get; init; } = null!;
        public string Description { get; init; } = null!;
        public GMPluginBundleVersion Version { get; init; } = null!;
        public bool IsRequired { get; init; }
        public List<GMPlugin> Plugins { get; init; } = null!;
        public string FeatureFlag { get; init; } = null!;
        public string MetadataPath { get; init; } = null!;
        public bool IsLoaded => LoadState == eLoadState.Loaded;
        /// <summary>
        /// Reads the endpoint objects from the stored JSON on every access rather than keeping a
        /// copy.
        /// </summary>
        internal List<JsonObject> EndpointData { get { return JSON.endpoints; } }
        public string Author { get; init; } = null!;
        public string Signature { get; init; } = null!;
        public string Verify { get; init; } = null!;

        internal GMPluginBundle(GMPluginBundleJSON json, string metadataPath) {
            JSON =  json;
            Version = new GMPluginBundleVersion(JSON.bundle_version);
            Name = JSON.name;
            Description = JSON.bundle_description;
            IsRequired = JSON.required;
            MetadataPath = metadataPath;
            FeatureFlag = JSON.feature_flag;
            Author = JSON.author;
            Signature = JSON.signature;
            Verify = JSON.verify;

            Plugins = new List<GMPlugin>();
            // Plugins are built in the order they appear in the JSON, which is the order
            // LoadPluginBundle later loads them in.
            foreach (var pluginJson in JSON.plugins) {
                Plugins.Add(new GMPlugin(this, pluginJson));
            }
        }

        public bool Equals(GMPluginBundle? other) {
            if (other == null)
                return false;

            // Compares the metadata and the current LoadState, but not JSON, Plugins or endpoints,
            // so the same bundle compares unequal to another once only one of them is loaded.
            return (
                Name.Equals(other.Name) &&
                Description.Equals(other.Description) &&
                Version == other.Version &&
                IsRequired.Equals(other.IsRequired) &&
                FeatureFlag.Equals(other.FeatureFlag) &&
                MetadataPath.Equals(other.MetadataPath) &&
                LoadState.Equals(other.LoadState) &&
                Author.Equals(other.Author) &&
                Signature.Equals(other.Signature) &&
                Verify.Equals(other.Verify));
        }

        public override bool Equals(object? obj) {
            var pBundle = obj as GMPluginBundle;

            if (pBundle == null)
                return false;

            return Equals(pBundle);
        }

        public override int GetHashCode() {
            // Multiplies the field hashes, which wraps on overflow in the default unchecked
            // context; every field used here is also compared by Equals, so equal bundles get
            // equal hashes.
            return (
                Name.GetHashCode() *
                Description.GetHashCode() *
                Version.GetHashCode() *
                IsRequired.GetHashCode() *
                FeatureFlag.GetHashCode() *
                MetadataPath.GetHashCode() *
                LoadState.GetHashCode());
        }
    }
}
