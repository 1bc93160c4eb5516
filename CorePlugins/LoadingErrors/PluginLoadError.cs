/*
 * Base for plugin-level reports whose sealed overrides make every subclass an error at the Plugin
 * level.
 */
namespace CorePlugins.LoadingErrors
{
    public abstract class PluginLoadError : BaseLoadWarning
    {
        public sealed override eWarningLevel WarningLevel => eWarningLevel.Plugin;
        public sealed override bool IsError => true;
        public GMPlugin Metadata { get; init; }
    }
}
