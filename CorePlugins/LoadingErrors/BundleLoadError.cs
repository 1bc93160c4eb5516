using CorePlugins;

namespace CorePlugins.LoadingErrors
{
    /// <summary>
    /// Represents a plugin warning where the plugin bundle fails to load due to its metadata, assemblies, or plugins being invalid.
    /// This is of the highest warning level that can be issued, and even if "edited" the Plugin Manager will not load the Bundle.
    /// <br></br>
    /// THIS SHOULD ONLY BE CREATED BY THE PLUGIN MANAGER.
    /// </summary>
    public abstract class BundleLoadError : BaseLoadWarning
    {
        // This should never be set publically - Errors related to Bundles are the the top-most warning level possible.
        public sealed override eWarningLevel WarningLevel => eWarningLevel.Bundle;
        // This warning scope implies this should only be used when the Plugin Manager fails to load the Bundle.
        public sealed override bool IsError => true;

        /// <summary>
        /// Publicly settable, unlike the init-only Metadata of BundleLoadWarning.
        /// </summary>
        public GMPluginBundle Metadata { get; set; }
    }
}
