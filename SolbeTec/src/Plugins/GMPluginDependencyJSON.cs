/*
 * Raw dependency entry; the empty default for max_version becomes a null MaxVersion.
 */
namespace SolbeTec.Plugins;

public class GMPluginDependencyJSON
{
    public string dependency_name = "";
    public string min_version = "";
    public string max_version = "";
}
