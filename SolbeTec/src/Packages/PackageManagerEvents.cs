/*
 * Declares process-wide package manager notifications as weak event structs. One event's handlers
 * receive the install directory, the other's the install directory and a package scope subfolder.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.Packages
{
    public static class PackageManagerEvents
    {
        public delegate void OnPackageManagerInitialisedEvent(string installDir);
        public static WeakEventStruct<OnPackageManagerInitialisedEvent> OnPackageManagerInitialised = new();
        public static string InstallDir = string.Empty;

        public delegate void OnPackageManagerInstallCompleteEvent(string installDir, string packageScopeSubdir);
        public static WeakEventStruct<OnPackageManagerInstallCompleteEvent> OnPackageManagerInstallComplete = new();
    }
}
