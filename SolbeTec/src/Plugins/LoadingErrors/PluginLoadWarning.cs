/*
 * Base for plugin warnings: the level is sealed at PluginError, IsError is false, and the plugin's
 * metadata is attached.
 */
using System;
using System.Collections.Generic;
using PluginWarningHandler;
namespace SolbeTec.Plugins.LoadingErrors;

public abstract class PluginLoadWarning : BaseLoadWarning
{
    public sealed override eWarningLevel WarningLevel => eWarningLevel.PluginError;
    public sealed override bool IsError => false;

    public GMPlugin MetaData { get; init; }
}
