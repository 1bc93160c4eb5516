/*
 * Base for plugin errors: the level is sealed at PluginError, IsError is true, and the plugin's
 * metadata is attached.
 */
using System;
using System.Collections.Generic;
using PluginWarningHandler;
namespace SolbeTec.Plugins.LoadingErrors;

public abstract class PluginLoadError : BaseLoadWarning
{
    public sealed override eWarningLevel WarningLevel => eWarningLevel.PluginError;
    public sealed override bool IsError => true;

    public GMPlugin MetaData { get; init; }
}
