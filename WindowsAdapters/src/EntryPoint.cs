/*
 * Registers a plugin that adds no commands and, only when the host runs on Windows, installs the
 * Windows Forms dialogue factory into the shared file API.
 */
using System.Collections.Generic;

using Core.CoreOS.FileAPI.Windows;
using CorePlugins;
using CorePlugins.Attributes;

using Core.CoreOS.System;

namespace WindowsAdapters
{
    public sealed class EntryPoint : IPlugin
    {
        public string Name => "WindowsAdapters";

        public string FeatureFlag => "";

        public void Initialise(out List<PluginFunction> pluginCommands)
        {
            pluginCommands = new();

            // On other platforms the static factory field is left as it was.
            if (Platform.OSType == OSType.Windows)
            {
                Core.CoreOS.FileAPI.NativeFileAPI.windowsDialoguesFactory = new WindowsDialoguesFactory();
            }
        }

        public void Unload() { }
    }
}
