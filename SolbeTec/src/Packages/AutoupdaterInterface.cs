/*
 * Finds an external tool by checking candidate locations in a fixed priority order. The Windows
 * updater locator draws its candidates from a preferences override, a package tool path query and
 * a folder relative to the working directory.
 */
using System.IO;
using Core.CoreOS.System;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Plugins;

namespace SolbeTec.Packages
{
    public abstract class ToolLocator
    {
        public virtual string OverridePath { get; }

        public virtual string PackagePath { get; }

        public virtual string BundledPath { get; }

        public virtual string ToolName { get; }

        protected static string Extension => Platform.OSType == global::Core.CoreOS.System.OSType.Windows ? ".exe" : "";

        /// <summary>
        /// Returns the first candidate whose file exists, trying override, then package, then
        /// bundled, and returns an empty string when none is found. The winning property getter is
        /// evaluated a second time for the return value.
        /// </summary>
        public virtual string FindTool()
        {
            if (File.Exists(OverridePath))
            {
                return OverridePath;
            }
            else if (File.Exists(PackagePath))
            {
                return PackagePath;
            }
            else if (File.Exists(BundledPath))
            {
                return BundledPath;
            }
            return string.Empty;
        }
    }

    public class WindowsUpdaterLocator : ToolLocator
    {
        const string PackageName = "@gm-tools/IDE-Updater-Windows";
        public override string ToolName => "GameMakerIDEAutoUpdater.exe";
        public override string BundledPath => "./WindowsAutoUpdater/" + ToolName;
        /// <summary>
        /// The as cast gives null for a non-string result, and File.Exists reports null as missing.
        /// </summary>
        public override string PackagePath => Command.execute("get_package_toolpath", PackageName) as string;
        public override string OverridePath => PreferencesManager.Get<string>("machine.General Settings.Paths.Debug.PathToWindowsUpdater", false);
    }
}
