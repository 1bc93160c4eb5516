/*
 * Answers every package availability query with false, so callers never see a package as installed
 * or installing. While LogCalls is true, which is its default, each query writes its method name,
 * package name and version range to the developer log.
 */
using Semver;
using SolbeTec.Core.Utils;

namespace SolbeTec.Packages
{
    public class StubAvailablePackageChecker : IAvailablePackageChecker
    {
        public bool LogCalls { get; set; } = true;

        public bool PackageIsInstalling(string packageName, SemVersionRange versionRange)
        {
            if (LogCalls) LogCall("Call to " + nameof(StubAvailablePackageChecker) + "." + nameof(PackageIsInstalling) + ": " + packageName + ", " + versionRange);
            return false;
        }

        public bool PackageIsInstalled(string packageName, SemVersionRange versionRange)
        {
            if (LogCalls) LogCall("Call to " + nameof(StubAvailablePackageChecker) + "." + nameof(PackageIsInstalled) + ": " + packageName + ", " + versionRange);
            return false;
        }

        private static void LogCall(string message)
        {
            Log.WriteLine(eLog.Developer, message);
        }
    }
}
