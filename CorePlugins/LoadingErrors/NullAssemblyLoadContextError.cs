/*
 * Assembly error with code 1500 and the assembly name as its only argument. Metadata can be set
 * through either the object initialiser or the metaData constructor, but ErrorArgs needs it set.
 */
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    public class NullAssemblyLoadContextError : AssemblyLoadError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(NullAssemblyLoadContextError));
        public override string ErrorMessage => "PluginWarning_NullAssemblyLoadContextError";
        public override string[] ErrorArgs => new[] { Metadata.Name };

        public NullAssemblyLoadContextError() { }

        public NullAssemblyLoadContextError(GMPluginAssembly metaData)
        {
            Metadata = metaData;
        }
    }
}
