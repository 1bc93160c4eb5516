/*
 * Holds a bundle's metadata as read from JSON, with empty-string, false or empty-list defaults so
 * absent keys leave usable values; GMPluginBundle copies these in its constructor.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace CorePlugins {
    public class GMPluginBundleJSON {
        public List<GMPluginJSON> plugins { get; set; } = new List<GMPluginJSON>();
        public string name = "";
        public string bundle_version = "";
        public string bundle_description = "";
        public bool required = false;
        public string feature_flag = "";
        public List<JsonObject> endpoints { get; set; } = new List<JsonObject>();
        public string author = "";
        public string signature = "";
        public string verify = "";
    }
}
