/*
 * Pairs an installed bundle with a release; both version properties read through them, so
 * OldBundle and Release must be set before either is read.
 */
using System.Text.Json.Serialization;

namespace CorePlugins.PluginUpgrading
{
    public class PluginUpgrade
    {
        public GMPluginBundle OldBundle { get; init; }

        public GMPluginBundleVersion OldVersion { get => OldBundle.Version; }

        internal PluginRelease Release { get; init; }
        public GMPluginBundleVersion NewVersion { get => Release.ReleaseNumber; }
    }
}
