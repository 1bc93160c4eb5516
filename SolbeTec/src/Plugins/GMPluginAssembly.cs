/*
 * Describes one assembly that a plugin requires, built from a GMPluginAssemblyJSON entry, with
 * value equality over Name, Version and Path. ParentPlugin and the loaded Assembly play no part in
 * equality.
 */
using CorePlugins.VersionSupport;
using System;
using System.Reflection;

namespace SolbeTec.Plugins;

public class GMPluginAssembly : IEquatable<GMPluginAssembly>
{
    private GMPluginAssemblyJSON JSON { get; init; }
    public string Name { get; init; }
    public GMPluginAssemblyVersion Version { get; init; }
    public string Path { get; init; }

    public GMPlugin ParentPlugin { get; set; }

    public Assembly Assembly { get; set; }

    public GMPluginAssembly(GMPlugin parentPlugin, GMPluginAssemblyJSON json)
    {
        JSON = json;
        Name = JSON.assembly_name;
        Version = new GMPluginAssemblyVersion(json.version);
        Path = JSON.path;

        ParentPlugin = parentPlugin;
    }

    /// <summary>
    /// The as cast turns any argument that is not a GMPluginAssembly into null, which the typed
    /// overload reports as unequal.
    /// </summary>
    public override bool Equals(object obj) => this.Equals(obj as GMPluginAssembly);

    public bool Equals(GMPluginAssembly other)
    {
        if (other == null)
        {
            return false;
        }

        return (Name == other.Name) &&
               (Version.Equals(other.Version)) &&
               (Path == other.Path);
    }

    /// <summary>
    /// The hash combines the same three values through a tuple, using Version.Value rather than the
    /// version object.
    /// </summary>
    public override int GetHashCode() => (Name, this.Version.Value, Path).GetHashCode();
}
