/*
 * Picks a label colour style name, with a separate one for resources inside a prefab project.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources
{
    public static class ExtensionsForResources
    {
        public static string ColourStyle(this ResourceBase res)
        {
            if (!res.IsInPrefabProject())
                return "label_default_colour";

            return "prefab_label_colour";
        }
    }
}
