/*
 * Declares what every package backend must supply: reading its command-line options, installing,
 * uninstalling, publishing and logging in. It must also query registries and installed packages,
 * write a project package file and shut down.
 */
using System;
using System.Collections.Generic;

namespace gmpm.PackageClients
{
    /// <summary>
    /// Base of the package backends (npm, conan) that gmpm's modes run through.
    /// </summary>
    internal abstract class PackageClient
    {
        internal abstract List<string> ParseCommandLineOptions(string[] args);

        internal abstract int Install(List<string> args);

        internal abstract int Uninstall(List<string> args);

        internal abstract int Publish(List<string> args);

        internal abstract int Login(List<string> args);

        internal abstract Dictionary<string, object> GetAllAvailablePackages(string registryUrl);

        internal abstract List<Version> GetAllPackageVersions(string registryUrl, string packageName);

        internal abstract Version GetInstalledPakageVersions(string installRoot, string scopedPackageName);

        /// <summary>
        /// These three virtual queries throw NotImplementedException unless a backend overrides
        /// them, so they may only be called on backends that do.
        /// </summary>
        internal virtual string GetInstalledPackageJsonFile(string installRoot, string scopedPackageName)
        {
            throw new NotImplementedException();
        }

        internal virtual Dictionary<string, string> GetInstalledPackageDependencyTreeRoots(string installRoot)
        {
            throw new NotImplementedException();
        }

        internal virtual Dictionary<string, string> RegistryLogin(string registryUrl, string username, string password)
        {
            throw new NotImplementedException();
        }

        internal abstract string CreateProjectPackageFile(Dictionary<string, string> packageNamesToVersion, string projectName);

        internal abstract int Shutdown();
    }
}
