/*
 * Names a plugin that another plugin depends on, with a version range. MinVersion is always built,
 * even from an empty string, while MaxVersion is null when max_version is null or empty. The
 * constructor leaves Plugin unset.
 */
using CorePlugins.VersionSupport;
namespace SolbeTec.Plugins;

public class GMPluginDependency
{
    public string Name { get; init; }
    internal GMPluginVersion MinVersion { get; init; }
    internal GMPluginVersion MaxVersion { get; init; }
    public GMPlugin Plugin { get; set; }

    public GMPluginDependency(GMPluginDependencyJSON json)
    {
        Name = json.dependency_name;
        MinVersion = new GMPluginVersion(json.min_version);
        MaxVersion = string.IsNullOrEmpty(json.max_version) ? null : new GMPluginVersion(json.max_version);
    }
}
