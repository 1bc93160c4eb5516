using System.Collections.Generic;

namespace SolbeTec.GUI.Gadgets.Prefabs
{
    /// <summary>
    /// What a prefab package says about one asset it exports: the name and description shown in
    /// the prefab browser, its icon image, its resource type and the other exports it needs.
    /// </summary>
    public class PrefabExportMetadata
    {
        /// <summary>
        /// The exported asset's name in the package.
        /// </summary>
        public string Asset { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The resource type name (as IDEAssetData knows it), for the icon when there is no image.
        /// </summary>
        public string ResourceType { get; set; }
        public string ImageFileName { get; set; }
        public List<string> Dependencies { get; set; }
    }
}
