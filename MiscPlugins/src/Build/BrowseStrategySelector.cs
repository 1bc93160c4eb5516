/*
 * Chooses how a finished build's output is shown to the user, returning one of three
 * IBrowseFileStrategy implementations whose Browse the caller then invokes with the build path.
 * GetStrategy checks a preference first and then the host OS type. Turning the preference off, or
 * running an unsupported target on Linux, yields a strategy whose Browse does nothing.
 */
using Core.CoreOS;
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.User;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    public static class BrowseStrategySelector
    {
        public static IBrowseFileStrategy GetStrategy()
        {
            // The preference defaults to false, so when it has never been set no browsing happens
            // on any OS.
            if (!PreferencesManager.Get<bool>("cloud.General Settings.Compiling.OpenPackagesInExplorer", false))
            {
                return new NoBrowsingStrategy();
            }

            switch (global::Core.CoreOS.System.Platform.OSType)
            {
                case eOSType.Windows: return new BrowseInWindowsExplorerStrategy();
                case eOSType.MacOS: return new UniversalBrowseStrategy();
                case eOSType.Linux: return GetStrategyToBrowseFor("android", "HTML5");
                // Any OS type other than these three throws, rather than silently skipping the
                // browse.
                default: throw new ArgumentException();
            }
        }

        private static IBrowseFileStrategy GetStrategyToBrowseFor(params string[] platforms)
        {
            // Contains uses exact, case-sensitive string equality, so the platform must be exactly
            // "android" or "HTML5" to get a browser window.
            if (platforms.Contains(TargetManager.Platform))
            {
                return new UniversalBrowseStrategy();
            }

            return new NoBrowsingStrategy();
        }
    }

    public sealed class NoBrowsingStrategy : IBrowseFileStrategy
    {
        public void Browse(string buildPath)
        {
        }
    }

    public sealed class BrowseInWindowsExplorerStrategy : IBrowseFileStrategy
    {
        public void Browse(string buildPath)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            // The /select, switch makes Explorer open the containing folder with the build output
            // highlighted. The quotes keep a path with spaces as one argument.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = path,
                Arguments = $"/select,\"{buildPath}\"",
                UseShellExecute = true
            };
                           
            Process.Start(psi);
        }
    }

    public sealed class UniversalBrowseStrategy : IBrowseFileStrategy
    {
        public void Browse(string buildPath)
        {
            FileSystem.OpenLocation(buildPath);
        }
    }
}
