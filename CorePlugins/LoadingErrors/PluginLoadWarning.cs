/*
 * Counterpart of PluginLoadError whose sealed overrides make every subclass a non-error at the
 * Plugin level.
 */
namespace CorePlugins.LoadingErrors
{
    public abstract class PluginLoadWarning : BaseLoadWarning
    {
        public sealed override eWarningLevel WarningLevel => eWarningLevel.Plugin;
        public sealed override bool IsError => false;
        public GMPlugin Metadata { get; init; }
    }
}
