/*
 * Checks version numbers against npm-style range strings with the Semver library, with a shortcut
 * for the IDE's own version.
 */
using System;
using Semver;

namespace SolbeTec;

public class SemanticVersioning
{
    public static bool IsIDEVersionInRange(string versionRange) {
        return IsVersionInRange(IDE.IDEVersion, versionRange);
    }
    
    public static bool IsVersionInRange(Version version, string versionRange) {
        return IsVersionInRange(CoerceVersionToSemverCompatibleString(version), versionRange);
    }

    public static bool IsVersionInRange(string version, string versionRange)
    {
        SemVersionRange range = SemVersionRange.ParseNpm(versionRange);
        return SemVersion.Parse(version, SemVersionStyles.Any).Satisfies(range);
    }
    public static string CoerceVersionToSemverCompatibleString(Version version) {
        return new Version(version.Major, version.Minor, version.Build) + "+" + version.Build;

    }
}
