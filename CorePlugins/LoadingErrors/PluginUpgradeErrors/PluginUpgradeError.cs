/*
 * Base for bundle errors that carries an optional target version, null by default.
 */
namespace CorePlugins.LoadingErrors.PluginUpgradeErrors
{
    public abstract class PluginUpgradeError : BundleLoadError
    {
        public GMPluginBundleVersion NewVersion { get; set; } = null;
    }
}
