/*
 * Registers the object editor plugin with the host. Initialise returns two plugin functions, each
 * binding a command name to the "create" method of a module type. It then tells ObjectEditorModule
 * that the plugin is initialised. Unload forwards to ObjectEditorModule.Unload.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using CorePlugins;
using CorePlugins.Attributes;

namespace SolbeTec.Plugins.ObjectEditor
{
    public sealed class EntryPoint : global::CorePlugins.IPlugin
    {
        public String Name { get { return "ObjectEditor"; } }
        public string FeatureFlag { get { return ""; } }

        public void Initialise(out List<global::CorePlugins.Attributes.PluginFunction> pluginCommands)
        {
            pluginCommands = new List<global::CorePlugins.Attributes.PluginFunction>();

            // Register our Main Menu items
            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_object_properties", "open_object_editor", "Open the object editor", "create", typeof(SolbeTec.Plugins.ObjectEditor.ObjectEditorModule)));
            // Tied to "ide_loaded", so ObjectEditorModule2 is set up once the IDE has loaded
            // rather than on a user command.
            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("objecteditormodule2_initialize", "ide_loaded", "Initialize CE2 Hooks on IDE Load", "create", typeof(SolbeTec.Plugins.ObjectEditor.ObjectEditorModule2)));

            // Called only after both functions are in the list.
            SolbeTec.Plugins.ObjectEditor.ObjectEditorModule.PluginInitialised();
        }

        public void Unload()
        {
            SolbeTec.Plugins.ObjectEditor.ObjectEditorModule.Unload();
        }
    }
}
