/*
 * Base for assembly load warnings: the level is sealed at BundleError, IsError is false, and the
 * assembly's metadata is attached.
 */
using System;
using System.Collections.Generic;
using PluginWarningHandler;
namespace SolbeTec.Plugins.LoadingErrors;

public abstract class AssemblyLoadWarning : BaseLoadWarning
{
    public sealed override eWarningLevel WarningLevel => eWarningLevel.BundleError;
    public sealed override bool IsError => false;
    
    public GMPluginAssembly MetaData { get; init; }
}
