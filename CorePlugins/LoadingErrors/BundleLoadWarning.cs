using System.Linq;

namespace CorePlugins.LoadingErrors
{
    /// <summary>
    /// Represents a plugin warning for a bundle failing to load due to the bundle metadata, assemblies, or plugins being present locally or being badly formed.
    /// This should ONLY be used by the Plugin Manager.
    /// </summary>
    public abstract class BundleLoadWarning : BaseLoadWarning
    {
        // This should never be set publically - Warnings related to Bundles are reported at the Bundle warning level.
        public override eWarningLevel WarningLevel => eWarningLevel.Bundle;
        // A warning does not stop the Plugin Manager from loading the Bundle.
        public sealed override bool IsError => false;

        /// <summary>
        /// Init-only, so the bundle cannot change after the warning is made.
        /// </summary>
        public GMPluginBundle Metadata { get; init; }
    }
}
