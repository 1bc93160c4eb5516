/*
 * Chooses how a finished build's output location is shown in the host's file browser. A preference
 * turns this on or off, and then the host OS together with the current target platform selects one
 * of three IBrowseFileStrategy implementations, one of which does nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SolbeTec.Core.Base;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using SolbeTec.User;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    public static class BrowseStrategySelector
    {
        public static IBrowseFileStrategy GetStrategy()
        {
            // When the OpenPackagesInExplorer preference is unset or false, browsing is skipped on
            // every host.
            if (!SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<bool>("cloud.General Settings.Compiling.OpenPackagesInExplorer", false))
                return new NoBrowsingStrategy();

            // Windows hosts always browse. Linux and macOS hosts browse only for the listed
            // targets, so a macOS host building for "Linux" gets NoBrowsingStrategy. Any other OS
            // type throws ArgumentException.
            switch (global::Core.CoreOS.System.Platform.OSType)
            {
                case global::Core.CoreOS.System.eOSType.WINDOWS: return new BrowseInWindowsExplorerStrategy();
                case global::Core.CoreOS.System.eOSType.Linux: return GetStrategyToBrowseFor("Linux", "android", "HTML5");
                case global::Core.CoreOS.System.eOSType.MACOS: return GetStrategyToBrowseFor("android", "HTML5");
                default: throw new ArgumentException();
            }
        }

        private static IBrowseFileStrategy GetStrategyToBrowseFor(params string[] platforms)
        {
            // Exact, case-sensitive comparison of TargetManager.Platform against each listed name.
            bool supportedTarget = platforms.Contains(TargetManager.Platform);
            return supportedTarget ? new UniversalBrowseStrategy() :  (IBrowseFileStrategy)new NoBrowsingStrategy();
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
            // explorer.exe with /select,"path" opens the containing folder with the item
            // highlighted. The quotes keep a path with spaces as one argument.
            Process.Start(new ProcessStartInfo
                          {
                              FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"explorer.exe"),
                              Arguments = string.Format("/select,\"{0}\"", buildPath),
                              UseShellExecute = true
                          });
        }
    }

    public sealed class UniversalBrowseStrategy : IBrowseFileStrategy
    {
        public void Browse(string buildPath)
        {
            // Start a platform neutral instance of the OS's file browser at the location we've just built to.
            FileAPI.FileSystem.OpenLocation(buildPath);
        }
    }
}
