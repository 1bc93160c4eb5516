/*
 * Answers whether a named package matching a SemVersionRange is installed or is still installing.
 */
using Semver;

namespace SolbeTec.Packages
{
    public interface IAvailablePackageChecker
    {
        bool PackageIsInstalling(string packageName, SemVersionRange versionRange);

        bool PackageIsInstalled(string packageName, SemVersionRange versionRange);
    }
}
