using Semver;

namespace CorePlugins.VersionSupport
{
    /// <summary>
    /// A version read from .gmplugin metadata. Value keeps the text as written; ordering and
    /// equality follow semantic version precedence, and text that is no semantic version
    /// compares as plain text.
    /// </summary>
    public abstract class GMVersion : IComparable<GMVersion>, IComparable, IEquatable<GMVersion>
    {
        public string Value { get; }

        internal SemVersion? SemVersion { get; }

        protected GMVersion(string value)
        {
            Value = value ?? "";

            if (Semver.SemVersion.TryParse(Value, SemVersionStyles.Any, out SemVersion parsed))
                SemVersion = parsed;
            else if (System.Version.TryParse(Value, out Version? version))
                SemVersion = new SemVersion(version.Major, version.Minor, Math.Max(version.Build, 0));
        }

        public int CompareTo(GMVersion? other)
        {
            if (other is null)
                return 1;

            if (SemVersion != null && other.SemVersion != null)
                return Semver.SemVersion.ComparePrecedence(SemVersion, other.SemVersion);

            return string.CompareOrdinal(Value, other.Value);
        }

        public int CompareTo(object? obj) => CompareTo(obj as GMVersion);

        public bool Equals(GMVersion? other) => other is not null && CompareTo(other) == 0;

        public override bool Equals(object? obj) => Equals(obj as GMVersion);

        public override int GetHashCode() => SemVersion != null ? SemVersion.WithoutMetadata().GetHashCode() : Value.GetHashCode();

        public override string ToString() => Value;

        public static bool operator ==(GMVersion? a, GMVersion? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(GMVersion? a, GMVersion? b) => !(a == b);
        public static bool operator <(GMVersion? a, GMVersion? b) => Compare(a, b) < 0;
        public static bool operator >(GMVersion? a, GMVersion? b) => Compare(a, b) > 0;
        public static bool operator <=(GMVersion? a, GMVersion? b) => Compare(a, b) <= 0;
        public static bool operator >=(GMVersion? a, GMVersion? b) => Compare(a, b) >= 0;

        private static int Compare(GMVersion? a, GMVersion? b) => a is null ? (b is null ? 0 : -1) : a.CompareTo(b);
    }

    /// <summary>
    /// A plugin's version, and the bounds of a plugin dependency.
    /// </summary>
    public class GMPluginVersion : GMVersion
    {
        public GMPluginVersion(string value) : base(value) { }
    }

    /// <summary>
    /// A bundle's version; the IDE's plugin lists match it against semantic version ranges.
    /// </summary>
    public class GMPluginBundleVersion : GMVersion
    {
        public GMPluginBundleVersion(string value) : base(value) { }

        public bool Satisfies(SemVersionRange range) => SemVersion != null && SemVersion.Satisfies(range);

        public static implicit operator SemVersion?(GMPluginBundleVersion? version) => version?.SemVersion;
    }

    /// <summary>
    /// The version of one assembly of a plugin.
    /// </summary>
    public class GMPluginAssemblyVersion : GMVersion
    {
        public GMPluginAssemblyVersion(string value) : base(value) { }
    }
}
