/*
 * Represents a bundle of plugins built from a GMPluginBundleJSON. The constructor creates a
 * GMPlugin for each plugin entry, passing itself as the parent, and records the metadata path it
 * was given. Feature state and dependencies are recomputed from those plugins on every read: the
 * feature state from each plugin's flag, and the dependencies from the bundles that own the
 * plugins each dependency points at. Bundles sort by Name and start Unloaded.
 */
using CorePlugins.VersionSupport;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Plugins;

public class GMPluginBundle : IComparable<GMPluginBundle>
{
    private GMPluginBundleJSON JSON { get; init; }
    public string Name { get; init; }
    public string Description { get; init; }
    public GMPluginBundleVersion Version { get; init; }
    public bool IsRequired { get; init; }
    public List<GMPlugin> Plugins { get; init; }
    public bool IsFeatureEnabled
    {
        get
        {
            // True when no plugin is disabled, so a bundle with no plugins counts as enabled.
            return !Plugins.Where(p => !p.IsFeatureEnabled).Any();
        }
    }
    public string MetadataPath { get; init; }
    public string GithubReleaseEndpoint { get; init; }

    public List<GMPluginBundle> Dependencies
    {
        get
        {
            var dependents = new List<GMPluginBundle>();
            Plugins.SelectMany(p => p.Dependencies)
                   .ToList().ForEach(d => dependents.Add(d.Plugin.ParentBundle));
            // Distinct uses reference equality, because this class doesn't override Equals. Two
            // dependencies on plugins in bundle B give [B, B], which is returned as [B].
            return dependents.Distinct().ToList();
        }
    }

    public eLoadState LoadState { get; set; } = eLoadState.Unloaded;

    public enum eLoadState
    {
        WaitingToLoad,
        Loaded,
        Unloaded,
        Failed
    }

    public GMPluginBundle(GMPluginBundleJSON json, string metadataPath)
    {
        JSON = json;
        Version = new GMPluginBundleVersion(JSON.bundle_version);
        Name = JSON.name;
        Description = JSON.bundle_description;
        IsRequired = JSON.required;
        GithubReleaseEndpoint = JSON.github_url;
        Plugins = new List<GMPlugin>();
        foreach (var plugin in JSON.plugins)
        {
            Plugins.Add(new GMPlugin(this, plugin));
        }
        MetadataPath = metadataPath;
    }

    /// <summary>
    /// Ordering uses string.CompareTo, which compares by culture rather than ordinally.
    /// </summary>
    public int CompareTo(GMPluginBundle other) => this.Name.CompareTo(other.Name);
}
