/*
 * Describes the JSON shape of one plugin entry, the assemblies it requires and the dependencies it
 * names, with empty defaults for absent keys; plugin_data keeps the plugin-specific part as an
 * unparsed JsonElement.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

namespace CorePlugins {
    public class GMPluginJSON {
        public JsonElement plugin_data;
        public string plugin_name = "";
        public string localised_name = "";
        public string plugin_version = "";
        public string type = "";
        public string description = "";

        public List<GMPluginAssemblyJSON> required_assemblies = new List<GMPluginAssemblyJSON>();
        public List<GMPluginDependencyJSON> dependencies = new List<GMPluginDependencyJSON>();
    }

    public class GMPluginAssemblyJSON {
        /// <summary>
        /// Kept out of serialization, so this back-reference to the owning plugin is neither read
        /// from nor written to the JSON.
        /// </summary>
        [JsonIgnore]
        public GMPlugin? parentPlugin;
        public string assembly_name = "";
        public string version = "";
        public string path = "";
        public string checksum = "";
    }

    public class GMPluginDependencyJSON {
        public string dependency_name = "";
        public string min_version = "";
        public string max_version = "";
    }
}
