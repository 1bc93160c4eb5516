/*
 * Base for bundle load warnings: the level is sealed at BundleError, IsError is false, and the
 * bundle's metadata is attached.
 */
using System;
using System.Collections.Generic;
using PluginWarningHandler;
namespace SolbeTec.Plugins.LoadingErrors;

public abstract class BundleLoadWarning : BaseLoadWarning
{
    public sealed override eWarningLevel WarningLevel => eWarningLevel.BundleError;
    public sealed override bool IsError => false;
    
    public GMPluginBundle MetaData { get; init; }
}
