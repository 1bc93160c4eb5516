/*
 * Disposable module contract: initialised with a ModulePackage, and exposing that package.
 */
using System;

namespace SolbeTec.Plugins
{
    public interface IModule : IDisposable
    {
        void Initialise(ModulePackage _ide);
        ModulePackage Package { get; }
    }
}
