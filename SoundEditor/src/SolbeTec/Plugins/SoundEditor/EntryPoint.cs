/*
 * Entry point for the SoundEditor plugin, which on initialisation hands back two plugin commands:
 * one that opens the sound editor through SoundEditorModule and one that opens the sound mixer
 * window through SoundMixerModule, both passing "create".
 */
using SolbeTec.Resources;
using SolbeTec.Plugins;
using SolbeTec.Core.Graphics;
using SolbeTec.Core;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.SoundEditor
{
	public sealed class EntryPoint : global::CorePlugins.IPlugin
	{
		public string Name {
			get {
				return "SoundEditor";
			}
		}

        public string FeatureFlag
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// The out parameter is always given a fresh two-entry list, so anything the caller held in
        /// that variable before is replaced.
        /// </summary>
        public void Initialise(out System.Collections.Generic.List<global::CorePlugins.Attributes.PluginFunction> pluginCommands)
        {
            pluginCommands = new System.Collections.Generic.List<global::CorePlugins.Attributes.PluginFunction>
            {
                new global::CorePlugins.Attributes.PluginFunction(
                    "open_sound_properties", 
                    "open_sound_editor", 
                    "Open the sound editor", 
                    "create", 
                    typeof(SoundEditorModule)),
                new global::CorePlugins.Attributes.PluginFunction(
                    "open_yy_sound_mixer",
                    "open_sound_mixer",
                    "Open the sound mixer window",
                    "create",
                    typeof(SoundMixerModule)),
            };
        }

		/// <summary>
		/// Unload does nothing, as this class keeps no fields or state to release.
		/// </summary>
		public void Unload()
		{
		}
	}
}
