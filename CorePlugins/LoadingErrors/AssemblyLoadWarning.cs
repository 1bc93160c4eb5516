using CorePlugins;
using System.Linq;

namespace CorePlugins.LoadingErrors
{
    /// <summary>
    /// Represents a plugin warning for an assembly failing to load due to the assembly not being present locally or being badly formed.
    /// This should ONLY be used by the Plugin Manager.
    /// </summary>
    public abstract class AssemblyLoadWarning : BaseLoadWarning
    {
        // This should never be set publically - Warnings that are related to Assemblies are the the top-most warning level possible.
        public sealed override eWarningLevel WarningLevel => eWarningLevel.Assembly;
        // A warning does not stop the Plugin Manager from loading the Bundle.
        public sealed override bool IsError => false;

        /// <summary>
        /// Init-only, so the assembly is fixed once the warning is created.
        /// </summary>
        public GMPluginAssembly Metadata { get; init; }
    }
}
