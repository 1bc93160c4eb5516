/*
 * Base for assembly-level reports that always count as errors and carry the assembly's metadata.
 */
namespace CorePlugins.LoadingErrors
{
    public abstract class AssemblyLoadError : BaseLoadWarning
    {
        public override eWarningLevel WarningLevel => eWarningLevel.Assembly;
        public override bool IsError => true;

        public GMPluginAssembly Metadata { get; init; }
    }

}
