/*
 * Connects the room editor to the host plugin system. Initialise hands back one plugin command
 * that creates a RoomEditorModule, hooks RoomEditorModule.RegisterTools to the "ide_loaded" event,
 * and then lets the module set itself up. Unload removes that hook and then lets the module tear
 * down.
 */
using System.Collections.Generic;
using SolbeTec.Plugins.RoomEditor;
using CorePlugins;
using CorePlugins.Attributes;

namespace SolbeTec.Plugins.RoomEditor
{
    public sealed class EntryPoint : global::CorePlugins.IPlugin
    {
        private long registerToolsCommandID = 0;

        public string Name => "RoomEditor";
        public string FeatureFlag => "";

        public void Initialise(out List<PluginFunction> pluginCommands)
        {
            pluginCommands = new List<PluginFunction>
            {
                new PluginFunction("open_yy_room_editor",
                    "open_room_editor",
                    "Open the room editor",
                    "create",
                    typeof(RoomEditorModule))
            };

            registerToolsCommandID = SolbeTec.Plugins.Command.add(RoomEditorModule.RegisterTools, "register_roomeditor_tools", "ide_loaded", "");

            RoomEditorModule.PluginInitialised();
        }

        public void Unload()
        {
            // Zero is the field's starting value, so removal is skipped when Initialise never
            // stored a command ID.
            if (registerToolsCommandID != 0)
            {
                SolbeTec.Plugins.Command.remove(registerToolsCommandID);
            }

            RoomEditorModule.Unload();
        }
    }
}
