/*
 * Base for bundle load errors: the level is sealed at BundleError, IsError is true, and the
 * bundle's metadata is attached.
 */
using System;
using System.Collections.Generic;
using PluginWarningHandler;
namespace SolbeTec.Plugins.LoadingErrors;

public abstract class BundleLoadError : BaseLoadWarning
{
    public sealed override eWarningLevel WarningLevel => eWarningLevel.BundleError;
    public sealed override bool IsError => true;
    
    public GMPluginBundle MetaData { get; init; }
}
