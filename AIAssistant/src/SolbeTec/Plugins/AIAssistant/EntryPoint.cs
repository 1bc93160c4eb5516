/*
 * Registers the AI assistant plugin with the host. Initialise returns two commands, one opening
 * AIAssistantModule and one opening AIAsstWelcomeModule, then initialises the assistant module and
 * binds a global hotkey to the open command. Unload unloads the module and unregisters the
 * shortcut if one was made. OpenShortcut is the state the two calls share.
 */
using System.Collections.Generic;
using CorePlugins;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.AIAssistant
{
    public sealed class EntryPoint : global::CorePlugins.IPlugin
    {
        public string Name => "AIAssistant";
        private Shortcut OpenShortcut { get; set; }
        
        public void Initialise(out List<global::CorePlugins.Attributes.PluginFunction> pluginCommands)
        {
            pluginCommands = new List<global::CorePlugins.Attributes.PluginFunction>();

            // The command id is what the shortcut below executes to open the assistant.
            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_open_ai_assistant", "open_ai_assistant", "Opens ai assistant", "create", typeof(AIAssistantModule)));
            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_aiasst_welcome_module", "ide_loaded", "Open the ai assistant welcome module", "create", typeof(AIAsstWelcomeModule)));

            AIAssistantModule.PluginInitialised();
            // If the hotkey is not defined, no shortcut is registered and the plugin still loads;
            // Unload then skips unregistering.
            if (KeyboardShortcutManager.GetHotkeyByName("Open AI Assistant") is { } hotkey)
            {
                // The lambda runs the command by its id when the key is pressed, so the shortcut
                // opens the assistant through the command registered above.
                OpenShortcut = new GlobalShortcut(hotkey, () => Command.execute("yy_open_ai_assistant"));
                // The shortcut is marked developer-only.
                OpenShortcut.IsDeveloperOnly = true;
                KeyboardShortcutManager.RegisterShortcut(OpenShortcut);
            }
            else
            {
                SolbeTec.Core.Utils.Log.WriteLine(eLog.Critical, "Error registering shortcut Open AI Assistant in AIAssistantModule - Hotkey not found");
            }
        }

        public string FeatureFlag => null;

        public void Unload()
        {
            AIAssistantModule.Unload();
            if (OpenShortcut != null)
            {
                KeyboardShortcutManager.UnregisterShortcut(OpenShortcut);
                // Cleared so that a second Unload does not unregister the shortcut again.
                OpenShortcut = null;
            }
        }
    }
}
