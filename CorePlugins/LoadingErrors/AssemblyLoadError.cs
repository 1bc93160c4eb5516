using CorePlugins;

namespace CorePlugins.LoadingErrors
{
    /// <summary>
    /// Represents a plugin warning where the plugin assembly fails to load due to its Assembly data being invalid.
    /// This is of the highest warning level that can be issued, and even if "edited" the Plugin Manager will not load the Bundle.
    /// <br></br>
    /// THIS SHOULD ONLY BE CREATED BY THE PLUGIN MANAGER.
    /// </summary>
    public abstract class AssemblyLoadError : BaseLoadWarning
    {
        // This should never be set publically - Errors related to Assemblies are the the top-most warning level possible.
        public sealed override eWarningLevel WarningLevel => eWarningLevel.Assembly;
        // This warning scope implies this should only be used when the Plugin Manager fails to load the Bundle.
        public sealed override bool IsError => true;

        /// <summary>
        /// The setter is public, unlike init in AssemblyLoadWarning, so it can be reassigned after
        /// construction.
        /// </summary>
        public GMPluginAssembly Metadata { get; set; }
    }
}
