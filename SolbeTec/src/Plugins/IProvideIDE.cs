/*
 * Module contract combining IModule and IShortcutContext, initialised with a ModulePackage that it
 * then exposes.
 */
using System;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins
{
    public interface IProvideIDE : IModule, IShortcutContext
    {
        void Initialise(ModulePackage _ide);

        ModulePackage Package { get; }
    }
}
