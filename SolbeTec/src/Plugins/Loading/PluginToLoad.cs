using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;
using GMSCLibrary;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using Semver;

namespace SolbeTec.Plugins.Loading;

[DataContract]
public sealed record PluginToLoad {
        /// <summary>
        /// The GMSC version.
        /// </summary>
        public const int		GMSCVersion						= 1;

        /// <summary>
        /// The *Dollar* tag.
        /// </summary>
        public const string		DollarTag						= "$PluginToLoad";

        /// <summary>
        /// Key names are shared by ToGmRecord and TryFromGmRecord; renaming one breaks reading of
        /// existing saved data.
        /// </summary>
        public const string		NameProperty					= "Name";
        
        public const string		AuthorProperty					= "Author";
        
        public const string		VersionProperty					= "Version";

        /// <summary>
        /// The plugin's name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The plugin's author.
        /// </summary>
        public string Author { get; }

        /// <summary>
        /// The plugin's minimum version.
        /// </summary>
        public SemVersion Version { get; }

        /// <summary>
        /// The version requirements
        /// </summary>
        [JsonIgnore]
        public SemVersionRange  VersionCheck { get; }

        /// <summary>
        /// When there's a file to load, 
        /// </summary>
        [JsonIgnore]
        public string Path { get; set; }

        /// <summary>
        /// Deserialisation constructor.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="author"></param>
        /// <param name="version"></param>
        [JsonConstructor]
        public PluginToLoad(
            string name,
            string author,
            SemVersion version
            )
        {
            Name = name;
            Author = author;
            Version = version;
            // The range accepts this version or any later one; the true argument lets prereleases
            // satisfy it too, e.g. 1.2.0 accepts 1.3.0-beta.
            VersionCheck = SemVersionRange.AtLeast(Version, true);
        }

        /// <summary>
        /// Creates the entry matching a given bundle.
        /// </summary>
        /// <param name="plugin"></param>
        /// <returns></returns>
        public static PluginToLoad FromBundle(CorePlugins.GMPluginBundle plugin) =>
            new PluginToLoad(plugin.Name, plugin.Author, plugin.Version);

		/// <summary>
        /// Whether a given bundle (usually found in the hub) contains the same plugin.
        /// </summary>
        /// <param name="bundle"></param>
        /// <returns></returns>
        public bool MatchesBundle(CorePlugins.GMPluginBundle bundle) =>
            bundle.Name == Name 
            && bundle.Author == Author 
            && bundle.Version.Satisfies(VersionCheck);

        /// <summary>
        /// Upgrades an old $PluginToLoad to v1.
        /// </summary>
        /// <param name="jsonTree"></param>
        /// <returns></returns>
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(
            GMRecord jsonTree
            )
        {
            // Only the tag is added; the other properties are kept exactly as they were stored in
            // v0.
            jsonTree.Add(
                DollarTag,
                GMString.Of("v1")
                );
            
            return (VersionChangeResult)jsonTree;
        }

        /// <summary>
        /// Deserialisation from GMRecord
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        public static PluginToLoad? TryFromGmRecord(
            GMRecord record
            )
        {
            // Any missing, non-string or unparsable field makes the whole entry null rather than
            // partly filled.
            if (!record.TryFindValueOf(NameProperty, out var nameNode))
                return null;
            
            if (!record.TryFindValueOf(AuthorProperty, out var authorNode))
                return null;
            
            if (!record.TryFindValueOf(VersionProperty, out var versionNode))
                return null;
            
            if (nameNode is not GMString name) return null;
            if (authorNode is not GMString author) return null;
            if (versionNode is not GMString versionText) return null;

            // Parsing uses the library's default style here, unlike the strict JSON converter, so
            // text that one path accepts may be rejected by the other.
            if (!SemVersion.TryParse((string)versionText, out var version))
                return null;

            return new PluginToLoad((string)name, (string)author, version);
        }

        /// <summary>
        /// Serialisation into GMRecord.
        /// </summary>
        /// <returns></returns>
        public GMRecord ToGmRecord()
        {
            var result = new GMRecord();
            
			// The tag is written first and reads "v1" while GMSCVersion is 1, matching what the
			// upgrade step adds.
			result.Add(DollarTag, GMString.Of($"v{GMSCVersion}"));
			
            result.Add(NameProperty, GMString.Of(Name));
            result.Add(AuthorProperty, GMString.Of(Author));
            // Stored as text so TryFromGmRecord can parse it back with SemVersion.TryParse.
            result.Add(VersionProperty, GMString.Of(Version.ToString()));

            return result;
        }

        /// <summary>
        /// Copy-ctor used by generated code; you have to mirror any new properties.
        /// </summary>
        /// <param name="original"></param>
        private PluginToLoad(PluginToLoad original)
        {
            // Every property, including Path and resourceType, must be copied here or the record's
            // with-expressions lose it.
            Name = original.Name;
            Author = original.Author;
            // The same SemVersion instance is shared between the copy and the original.
            Version = original.Version;     // Semver doesn't currently support cloning ^_^
            VersionCheck = original.VersionCheck;
            Path = original.Path;
            resourceType = original.resourceType;
        }

        /// <summary>
        /// Compare-equals used by generated code; you have to mirror any new properties.
        /// </summary>
        /// <returns></returns>
        public bool Equals(PluginToLoad other)
        {
            // Path and resourceType take part in equality, so two entries naming the same plugin
            // at different paths are not equal.
            return ReferenceEquals(this, other) || other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(Name, other.Name) && EqualityComparer<string>.Default.Equals(Author, other.Author) && EqualityComparer<SemVersion>.Default.Equals(Version, other.Version) && EqualityComparer<SemVersionRange>.Default.Equals(VersionCheck, other.VersionCheck) && EqualityComparer<string>.Default.Equals(Path, other.Path) && EqualityComparer<string>.Default.Equals(resourceType, other.resourceType);
        }

        /// <summary>
        /// With no Path the output carries two spaces between name and version.
        /// </summary>
        public override string ToString() => 
            $"{Name} {(string.IsNullOrWhiteSpace(Path) ? "" : $"({Path})")} {Version} - {Author}";
        
        [GMSCTypeTag]
        private string resourceType { get; }

        /// <summary>
        /// Generated hash code, normally.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Must combine the same members as Equals so equal entries hash alike; the arithmetic
            // may wrap around without error.
            var hashCode = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
            hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Name);
            hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Author);
            hashCode = (hashCode * -1521134295) + EqualityComparer<SemVersion>.Default.GetHashCode(Version);
            hashCode = (hashCode * -1521134295) + EqualityComparer<SemVersionRange>.Default.GetHashCode(VersionCheck);
            hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Path);
            hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(resourceType);
            return hashCode;
        }
}
